/*
 * Builds a full-screen mod management screen inside the dialog and hosts a player-mode management
 * panel in it. _Ready adds an overlay to the "Layer" canvas layer, stacks a background, a title
 * and a margin container on it, then instantiates the panel and wires its callbacks to play,
 * create or return. Escape, the joypad Start button and the panel's own back request all go
 * through one layered return path. The panel's session is closed before the dialog closes and
 * again on tree exit.
 */
using Godot;
using DALVEVAN.ModEditor.ModSystem;
using DALVEVAN.ModEditor.Tools.GUI;

[GlobalClass]
public partial class DialogModManagement : DialogBoxBase
{
    Control _managementOverlay;
    ValriLioToolsPanel _managementPanel;
    /// <summary>
    /// Matched in _Input, so Escape on a keyboard or Start on a gamepad both act as "back".
    /// </summary>
    readonly Shortcut _backShortcut = new()
    {
        Events =
        [
            new InputEventKey { Keycode = Key.Escape },
            new InputEventJoypadButton { ButtonIndex = JoyButton.Start }
        ]
    };

    public override void _Ready()
    {
        base._Ready();
        // The Stop filter makes the overlay take mouse input, so clicks do not reach controls
        // beneath it.
        _managementOverlay = new Control
        {
            Name = "ModManagementOverlay",
            MouseFilter = Control.MouseFilterEnum.Stop,
            Theme = ValriLioToolsPanel.CreatePlayerManagementTheme()
        };
        // The scene must contain a CanvasLayer child named "Layer" for the overlay to be added.
        GetNode<CanvasLayer>("Layer").AddChild(_managementOverlay);
        _managementOverlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        var background = new TextureRect
        {
            Name = "HandbookBackground",
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Texture = GD.Load<Texture2D>("res://Asset/Texture/GUI/Almanac/AlmanacPlantBackground.jpg"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale
        };
        _managementOverlay.AddChild(background);
        background.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        var title = new Label
        {
            Name = "ManagementTitle",
            Text = "Mod 管理",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        title.AddThemeFontOverride("font", GD.Load<Font>("res://Asset/Font/fzjz.ttf"));
        title.AddThemeFontSizeOverride("font_size", 32);
        title.AddThemeColorOverride("font_color", new Color("f8df9a"));
        title.AddThemeColorOverride("font_outline_color", new Color("482508"));
        title.AddThemeConstantOverride("outline_size", 2);
        _managementOverlay.AddChild(title);
        title.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopWide);
        // The title occupies a band from 16 to 66 pixels; the content's top margin of 90 keeps the
        // panel below it.
        title.OffsetTop = 16;
        title.OffsetBottom = 66;

        var content = new MarginContainer
        {
            Name = "HandbookContent"
        };
        content.AddThemeConstantOverride("margin_left", 36);
        content.AddThemeConstantOverride("margin_right", 36);
        content.AddThemeConstantOverride("margin_top", 90);
        content.AddThemeConstantOverride("margin_bottom", 36);
        _managementOverlay.AddChild(content);
        content.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        var managementPageScene = GD.Load<PackedScene>("res://addons/ModEditor/Tools/GUI/ValriLioToolsPanel.tscn");
        _managementPanel = managementPageScene.Instantiate<ValriLioToolsPanel>(0);
        _managementPanel.Name = "PlayerModManager";
        _managementPanel.ManagementOnly = true;
        _managementPanel.ManagementConfirmationHost = _managementOverlay;
        // The panel's back request uses the same layered return as the back shortcut.
        _managementPanel.ManagementReturnRequested = ReturnFromManagement;
        // The panel session is closed and the dialog dismissed before the level session and
        // globals are reset and the scene changes to LevelChoose.
        _managementPanel.ManagementPlayRequested = modId =>
        {
            // Both the mod being played and the panel's current selection are passed, and these
            // may differ.
            ValriLioNavigation.BeginManagement(modId, _managementPanel.SelectedManagementModId);
            _managementPanel.CloseManagementSession();
            CloseDialog();
            ValriLioLevelSession.Clear();
            Global.Instance.isEditor = false;
            Global.Instance.currentLevelChoose = "__ModLevels";
            Global.Instance.currentChapterId = -1;
            Global.Instance.currentLevelId = -1;
            SceneManager.Instance.ChangeScene("LevelChoose", true);
        };
        _managementPanel.ManagementCreateRequested = () =>
        {
            _managementPanel.CloseManagementSession();
            CloseDialog();
            // If no editor manager instance exists, the dialog simply closes without opening an
            // editor.
            DALVEVAN.ModEditor.Core.ModEditorManager.Instance?.OpenEditor();
        };
        content.AddChild(_managementPanel);
    }

    internal void SelectManagementMod(string id)
    {
        // Before _Ready has built the panel, this call does nothing.
        _managementPanel?.SelectManagementMod(id);
    }

    void ReturnFromManagement()
    {
        // Stops a back press from touching a panel that has been freed or a dialog already queued
        // for deletion.
        if (!GodotObject.IsInstanceValid(_managementPanel) || IsQueuedForDeletion())
            return;
        // Each back press undoes one layer: first a pending confirmation, then an open utility,
        // and only then the whole dialog.
        if (_managementPanel.TryCancelManagementConfirmation())
            return;
        if (_managementPanel.TryClosePlayerUtility())
            return;
        _managementPanel.CloseManagementSession();
        CloseDialog();
    }

    public override void _Input(InputEvent @event)
    {
        // Only fresh presses count, so holding the key does not repeat; marking the input handled
        // keeps other nodes from also reacting.
        if (@event.IsPressed() && !@event.IsEcho() && _backShortcut.MatchesEvent(@event))
        {
            GetViewport().SetInputAsHandled();
            ReturnFromManagement();
        }
    }

    public override void _ExitTree()
    {
        // Ends the session however the dialog leaves the tree; on the play, create and return
        // paths it has already been closed once.
        if (GodotObject.IsInstanceValid(_managementPanel))
            _managementPanel.CloseManagementSession();
        base._ExitTree();
    }
}
