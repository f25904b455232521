using System.Collections.Generic;
using Godot;

public partial class BulletField : Node2D
{
	/// <summary>
	/// A Node2D that acts on the bullets crossing its area (a portal, a blocker, an absorber).
	/// Its world rect comes from ProjectileZoneHelper.
	/// </summary>
	public interface IZone
	{
		/// <summary>Blockers stop falling catapult shots before any direct hit on their target.</summary>
		bool BlocksCatapult { get; }

		/// <summary>Returns true when the zone redirected, moved or ended the bullet.</summary>
		bool ProcessBullet(BulletField field, int index, ref BulletData bullet);
	}

	/// <summary>Frames a bullet ignores the zone that last acted on it, so it does not loop in it.</summary>
	private const ulong ZoneExclusionFrames = 10;
	private readonly List<Node2D> _allZones = new();
	private readonly List<Rect2> _zoneRects = new();

	private void RegisterExistingZones(Node root)
	{
		if (root == null) return;
		if (root is IZone && root is Node2D zone && !_allZones.Contains(zone)) _allZones.Add(zone);
		foreach (Node child in root.GetChildren()) RegisterExistingZones(child);
	}

	/// <summary>Drops freed zones and takes each zone's world rect once per frame.</summary>
	private void UpdateZoneRects()
	{
		_allZones.RemoveAll(zone => !GodotObject.IsInstanceValid(zone) || !zone.IsInsideTree());
		_zoneRects.Clear();
		foreach (Node2D zone in _allZones) _zoneRects.Add(ProjectileZoneHelper.ComputeAreaWorldRect(zone));
	}

	private bool IsExcludedFromZone(ref BulletData b, Node2D zone) =>
		ReferenceEquals(b.zoneExclusionOwner, zone) && _collisionPhysicsFrameForUpdate < b.zoneExclusionExpiryFrame;

	/// <summary>A zone that acts bumps flightRevision, so checks against the old flight are skipped.</summary>
	private bool ApplyZone(int index, ref BulletData b, Node2D zone)
	{
		if (!((IZone)zone).ProcessBullet(this, index, ref b)) return false;
		if (!b.active) return true;
		b.flightRevision++;
		b.zoneExclusionOwner = zone;
		b.zoneExclusionExpiryFrame = _collisionPhysicsFrameForUpdate + ZoneExclusionFrames;
		return true;
	}

	private void ProcessZonesForBullet(int index)
	{
		ref BulletData b = ref _data[index];
		Rect2 rect = GetCollisionRect(ref b);
		for (int i = 0; i < _allZones.Count && b.active; i++)
		{
			Node2D zone = _allZones[i];
			if (!_zoneRects[i].Intersects(rect, true) || IsExcludedFromZone(ref b, zone)) continue;
			ApplyZone(index, ref b, zone);
		}
	}

	/// <summary>
	/// A falling catapult shot whose step crosses a blocker is blocked: it ends its lifecycle as a
	/// bounce, stops colliding and is handed to the blocker.
	/// </summary>
	private bool ProcessPriorityCatapultBlockZones(int index, Vector2 collisionStartPosition)
	{
		ref BulletData b = ref _data[index];
		Vector2 end = GetCollisionPos(ref b);
		Vector2 halfSize = GetCollisionHalfSize(ref b);
		for (int i = 0; i < _allZones.Count; i++)
		{
			Node2D zone = _allZones[i];
			if (!((IZone)zone).BlocksCatapult || IsExcludedFromZone(ref b, zone)
				|| !SweptCollisionIntersectsRect(collisionStartPosition, end, halfSize, _zoneRects[i])) continue;
			b.blocked = true;
			b.collisionEnabled = false;
			TryEmitLifecycleTerminal(index, BulletLifecycleTerminalReason.BlockedBounce);
			ApplyZone(index, ref b, zone);
			return true;
		}
		return false;
	}
}
