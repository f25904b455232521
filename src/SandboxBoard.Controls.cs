/*
 * Builds the sandbox's control bar and turns lawn clicks into session calls. The bar holds two
 * rows and a status label: the first row picks the packet and team for placing and drives the
 * whole session (run, speed, stacking, capture, rebuild, save and load), and the second edits the
 * character in Selected. A lawn press is resolved in order: a pending cannon shot, then selecting
 * a character under the cursor, then placing the chosen packet in the clicked cell. Select copies
 * a character's values into the edit row, and Session.Changed pushes the status and stacking rule
 * back into the bar.
 */
using System;
using System.Linq;
using Godot;

// The sandbox's controls: a bar over the lawn that routes the player's input to the session.
public partial class SandboxBoard
{
    /// <summary>Where the layout is saved and loaded.</summary>
    private const string LayoutPath = "user://sandbox.json";

    private OptionButton _packet, _team, _editTeam;
    private CheckBox _stacking, _faceLeft, _autoFire;
    private SpinBox _healthScale, _actionSpeed;
    private Button _fireAt;
    private Label _status;

    private void BuildControls()
    {
        // Ignore lets presses on the bar's empty space fall through to the lawn container below
        // it.
        var bar = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        bar.SetAnchorsPreset(LayoutPreset.TopWide);
        AddChild(bar);

        var layout = Row(bar);
        layout.AddChild(_packet = new OptionButton());
        layout.AddChild(_team = TeamOption());
        AddButton(layout, "开始", Session.Start);
        AddButton(layout, "暂停", Session.Pause);
        AddButton(layout, "单步", Session.Step);
        // The speed runs from 0.25 to 4 in steps of 0.25 and starts at the session's current
        // speed.
        var speed = new SpinBox { MinValue = 0.25, MaxValue = 4, Step = 0.25, Value = Session.Speed, Prefix = "速度" };
        speed.ValueChanged += Session.SetSpeed;
        layout.AddChild(speed);
        layout.AddChild(_stacking = new CheckBox { Text = "允许叠放" });
        _stacking.Toggled += enabled => Session.SetStacking(enabled);
        AddButton(layout, "设为开战方案", () => Session.Capture());
        AddButton(layout, "返回布阵", () => _ = Session.RebuildAsync(Session.CopyDraft(), false));
        AddButton(layout, "保存", () => Session.Save(LayoutPath));
        AddButton(layout, "读取", () => _ = Session.LoadAsync(LayoutPath));

        var selected = Row(bar);
        selected.AddChild(_editTeam = TeamOption());
        selected.AddChild(_faceLeft = new CheckBox { Text = "朝左" });
        selected.AddChild(_healthScale = new SpinBox { MinValue = 0.1, MaxValue = 100, Step = 0.1, Value = 1, Prefix = "生命" });
        selected.AddChild(_actionSpeed = new SpinBox { MinValue = 0.1, MaxValue = 100, Step = 0.1, Value = 1, Prefix = "行动" });
        // A checked face-left box gives facing -1, otherwise 1, the two values SandboxPlacement
        // accepts; the team is the option index, 0 or 1.
        AddButton(selected, "应用", () => Session.Edit(Selected, _editTeam.Selected, _faceLeft.ButtonPressed ? -1 : 1, _healthScale.Value, _actionSpeed.Value));
        AddButton(selected, "删除", () => Session.Delete(Selected));
        selected.AddChild(_autoFire = new CheckBox { Text = "自动开火" });
        _autoFire.Toggled += enabled => Session.SetAutomaticFire(Selected, enabled);
        // While pressed, the next lawn click is where the selected cannon fires.
        selected.AddChild(_fireAt = new Button { Text = "炮击", ToggleMode = true });

        bar.AddChild(_status = new Label { Text = Session.Status });
        Session.Changed += () =>
        {
            _status.Text = Session.Status;
            // Without the NoSignal call, syncing the box would raise Toggled and call SetStacking
            // again.
            _stacking.SetPressedNoSignal(Session.AllowStacking);
        };
    }

    private static HBoxContainer Row(Control parent)
    {
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        parent.AddChild(row);
        return row;
    }

    private static void AddButton(Control row, string text, Action pressed)
    {
        var button = new Button { Text = text };
        button.Pressed += pressed;
        row.AddChild(button);
    }

    private static OptionButton TeamOption()
    {
        var team = new OptionButton();
        // The order of adding makes each index equal its ID, so Selected can be used directly as
        // SandboxPlacement.Team.
        team.AddItem("红队", 0);
        team.AddItem("蓝队", 1);
        return team;
    }

    /// <summary>
    /// A press on a character selects it; elsewhere on the lawn it places the chosen packet, or
    /// fires the selected cannon there.
    /// </summary>
    private void OnLawnInput(InputEvent @event)
    {
        // Only mouse button presses bound to the Press action count; key presses and other events
        // are ignored.
        if (!@event.IsActionPressed("Press") || @event is not InputEventMouseButton click) return;
        // Maps the container-local click into world space through the inverse of the viewport
        // canvas that the rings are drawn in.
        Vector2 world = _rings.GetCanvasTransform().AffineInverse() * click.Position;
        if (_fireAt.ButtonPressed)
        {
            // The shot is one-shot: the toggle is released first, so the next click selects or
            // places again.
            _fireAt.ButtonPressed = false;
            Session.FireAt(Selected, world);
            return;
        }
        // Where hit rects overlap, the last match in Session.Characters wins; dead or hidden
        // characters cannot be picked.
        var character = Session.Characters.LastOrDefault(c => IsMarkerVisible(c) && c.WorldHitRect.HasPoint(world));
        if (character != null)
        {
            Select(character);
            return;
        }
        // Selected is -1 while no packet is chosen, as when the list has not been filled yet.
        if (_packet.Selected < 0) return;
        Vector2I cell = TowerDefenseManager.Instance.GetMapGridPosFromMouse(world);
        _ = Session.PlaceAsync(new SandboxPlacement
        {
            Packet = _packet.GetItemText(_packet.Selected), Column = cell.X, Row = cell.Y,
            Team = _team.Selected, Facing = _team.Selected == 0 ? 1 : -1,
        });
    }

    private void Select(TowerDefenseCharacter character)
    {
        Selected = character;
        var placement = Session.ReadCharacter(character);
        _editTeam.Selected = placement.Team;
        _faceLeft.ButtonPressed = placement.Facing < 0;
        _healthScale.Value = placement.HealthScale;
        _actionSpeed.Value = placement.ActionSpeed;
        // Showing the selection must not call SetAutomaticFire; the other fields only take effect
        // through the apply button.
        _autoFire.SetPressedNoSignal(placement.AutoAttack);
    }
}
