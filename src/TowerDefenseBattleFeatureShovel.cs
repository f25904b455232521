/*
 * Init builds two nodes under the battle control, a shovel pick control and a canvas layer holding
 * a top-right row of shovel buttons, and Destroy queues both for freeing before the base teardown.
 */
using Godot;

/// <summary>
/// Offers the level's shovels ("Shovel": names, all shovels when missing) as buttons over the
/// battle; the picked one digs through the shovel pick control.
/// </summary>
[GlobalClass]
public partial class TowerDefenseBattleFeatureShovel : TowerDefenseBattleFeature
{
    public ShovelPickControl shovelPickControl;
    private CanvasLayer _shovelBank;

    public override void Init(Godot.Collections.Dictionary data)
    {
        base.Init(data);
        shovelPickControl = new ShovelPickControl();
        control.AddChild(shovelPickControl);
        _shovelBank = new CanvasLayer();
        var buttons = new HBoxContainer();
        // Anchored top right and growing toward Begin, the row widens leftward as buttons are
        // added, so it stays against the right edge.
        buttons.SetAnchorsPreset(Control.LayoutPreset.TopRight);
        buttons.GrowHorizontal = Control.GrowDirection.Begin;
        foreach (var name in data.GetValueOrDefault("Shovel", TowerDefenseManager.GetShovelList()).AsGodotArray())
        {
            var shovel = TowerDefenseManager.GetShovel(name.AsString());
            var button = new Button { Text = name.AsString(), FocusMode = Control.FocusModeEnum.None };
            // Each handler captures the shovel looked up for its own button when the bank is
            // built.
            button.Pressed += () => shovelPickControl.PickShovel(shovel);
            buttons.AddChild(button);
        }
        _shovelBank.AddChild(buttons);
        control.AddChild(_shovelBank);
    }

    public override void Destroy()
    {
        // The validity checks skip nodes that are already freed.
        if (GodotObject.IsInstanceValid(shovelPickControl)) shovelPickControl.QueueFree();
        if (GodotObject.IsInstanceValid(_shovelBank)) _shovelBank.QueueFree();
        base.Destroy();
    }
}
