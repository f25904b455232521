using System;
using Godot;
using Godot.Collections;

[Tool]
public abstract partial class TowerDefenseGroundPath : TowerDefenseGroundItemBase
{
    [Export] public double clearTime = 90;
    private double _length;
    public double clearTimer, permanentLength;
    public abstract string PathType { get; }

    [Export]
    public double length
    {
        get => _length;
        // Any write through this setter restarts the trim countdown from clearTime, so lengthening
        // a path delays trimming its extra part.
        set { _length = value; clearTimer = clearTime; }
    }
    public bool IsTimedRemainder { get; private set; }

	public override void _PhysicsProcess(double delta)
	{
		if (Engine.IsEditorHint()) return;

        if (permanentLength > 0)
        {
            if (_length > permanentLength)
            {
                clearTimer = Math.Max(0, clearTimer - delta);
                // Writes _length rather than the property so trimming does not restart clearTimer.
                if (clearTimer <= 0) _length = permanentLength;
            }
            return;
        }

        // With no permanent part, clearTime itself is the countdown and the node frees itself once
        // it reaches zero.
        if (clearTime > 0) clearTime -= delta;
        else QueueFree();
	}

	// ================= 多态序列化契约 =================

	// 让子类决定自己该留哪些业务数据；基础层提供通用参数
	public virtual Dictionary CapturePathState()
	{
        // Remaining holds the live countdown: clearTime for a timed remainder, the rounded trim
        // timer while length exceeds permanentLength, otherwise 0.
        var d = new Dictionary
        {
            { "Row", gridPos.Y }, { "PermanentLength", permanentLength }, { "Length", length },
            { "Remaining", IsTimedRemainder ? clearTime : (length > permanentLength ? Math.Round(clearTimer, 1) : 0) }
        };
        if (IsTimedRemainder) d["TimedRemainder"] = true;
        return d;
	}

    public virtual void RestorePathState(Dictionary state, double mapWidth)
    {
        permanentLength = Math.Min(state["PermanentLength"].AsDouble(), mapWidth);
        length = Math.Clamp(state["Length"].AsDouble(), permanentLength, mapWidth);
        // Must follow the length assignment, whose setter would otherwise overwrite the restored
        // timer.
        clearTimer = Math.Max(0, state.GetValueOrDefault("Remaining", 0d).AsDouble());
        IsTimedRemainder = permanentLength == 0 && state.GetValueOrDefault("TimedRemainder", false).AsBool();
        if (IsTimedRemainder) clearTime = clearTimer;
    }

    // ================= 子类复用的生命期规则 =================

    public void ReleasePermanentSegment(bool keepTimedRemainder = false)
    {
        if (permanentLength <= 0) return;
        if (length <= permanentLength)
        {
            QueueFree();
        }
        else
        {
            // The extra segment keeps its remaining trim time as its lifetime countdown.
            clearTime = clearTimer;
            IsTimedRemainder = keepTimedRemainder;
        }
        // Zeroing this moves _PhysicsProcess onto the clearTime branch.
        permanentLength = 0;
    }
}
