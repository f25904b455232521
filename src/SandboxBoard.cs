using System;
using Godot;

/// <summary>
/// The sandbox screen: it shows the battle of its session in a viewport, with the team rings over
/// the ground, and starts the session once it enters the tree.
/// </summary>
public partial class SandboxBoard : Control
{
    public SandboxSession Session { get; private set; }
    /// <summary>The character the player is inspecting; the rings mark it.</summary>
    public TowerDefenseCharacter Selected { get; set; }

    private SandboxTeamRings _rings;

    public override async void _Ready()
    {
        // The rings keep redrawing while the session pauses the tree.
        ProcessMode = ProcessModeEnum.Always;
        SetAnchorsPreset(LayoutPreset.FullRect);
        var container = new SubViewportContainer { Stretch = true };
        container.SetAnchorsPreset(LayoutPreset.FullRect);
        var viewport = new SubViewport();
        container.AddChild(viewport);
        container.GuiInput += OnLawnInput;
        AddChild(container);
        // Z 1 keeps the rings above the map and below the characters.
        _rings = new SandboxTeamRings { Board = this, ZIndex = 1 };
        viewport.AddChild(_rings);
        Session = new SandboxSession();
        AddChild(Session);
        BuildControls();
        try
        {
            await Session.InitializeAsync(viewport);
            foreach (var name in ResourceManager.Instance.GetPacketNames()) _packet.AddItem(name);
        }
        catch (Exception ex)
        {
            Session.SetStatus(ex.Message);
        }
    }

    public override void _Process(double delta) => _rings.QueueRedraw();

    /// <summary>Rings mark only living characters that are shown.</summary>
    public static bool IsMarkerVisible(TowerDefenseCharacter character) =>
        SandboxSession.IsAlive(character) && character.IsVisibleInTree();

    public static Color GetTeamColor(TowerDefenseCharacter character) =>
        character.camp == TowerDefenseEnum.CHARACTER_CAMP.PLANT ? new Color("ff4a4a") : new Color("4a8cff");
}
