/*
 * Holds the manager's caches, its static state shared by every instance, and a scoped capture that
 * buffers falling-object spawns. The capture's constructor installs it as the owner's active
 * capture. Record only appends to a list. Dispose reinstalls the parent capture and passes the
 * buffered records to FlushFallingObjectSpawns. Captures therefore nest like a stack.
 */
using Godot;
using System.Collections.Generic;
using System;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;

[SuppressMessage("Maintainability", "MA0051:Method is too long", Justification = "<挂起>")]
public partial class TowerDefenseManager : Node2D
{
	
	private Dictionary<string, Godot.Collections.Array> _groupCache = new();
	private long _groupCacheFrame = -1;

	/// <summary>
	/// Both count maps compare names ordinally, so names that differ only in case or culture are
	/// counted separately.
	/// </summary>
	private readonly Dictionary<string, int> _characterCountByName = new(StringComparer.Ordinal);
	private readonly Dictionary<string, int> _characterCountForCostGrowthByName = new(StringComparer.Ordinal);
	private long _characterCountFrame = -1;
	private ulong _characterCountQueryRevision = ulong.MaxValue;

	public int currentDynamicLevel = 3;

	public int seedbankPacketMax = 7;

	private static readonly StringName FeatureName_PacketBank = "PacketBank";
	private static readonly StringName FeatureName_Portal = "Portal";
	private static readonly StringName FeatureName_SeedBank = "SeedBank";
	private static readonly StringName FeatureName_RainMode = "RainMode";
	private static readonly StringName FeatureName_ConveyorBelt = "ConveyorBelt";
	private static readonly StringName FeatureName_Glove = "Glove";
	private static readonly StringName FeatureName_ScreenEffect = "ScreenEffect";
	private static readonly StringName FeatureName_Sun = "Sun";
	private static readonly StringName FeatureName_Map = "Map";
	private static readonly StringName FeatureName_Mower = "Mower";
	private static readonly StringName FeatureName_Brain = "Brain";

	private static readonly ILogger _logger = Log.CreateLogger<TowerDefenseManager>();
	/// <summary>
	/// Static, so one cached map feature and control pair is shared by every manager instance.
	/// </summary>
	private static TowerDefenseBattleFeatureMap _cachedMapFeature;
	private static TowerDefenseControlNew _cachedMapFeatureControl;
	private static readonly TowerDefenseDeathHistory DeathHistory = new(512);
	private static Dictionary<string, TowerDefensePacketConfig> _packetConfigRefCache = new();
	private static Dictionary<string, TowerDefenseProjectileConfig> _projectileConfigRefCache = new();

	private sealed class FallingObjectReplicationCapture : IDisposable
	{
		private TowerDefenseManager _owner;
		private readonly FallingObjectReplicationCapture _parent;
		private readonly List<FallingObjectSpawnRecord> _records = new();

		public FallingObjectReplicationCapture(TowerDefenseManager owner, FallingObjectReplicationCapture parent)
		{
			_owner = owner;
			_parent = parent;
			// The caller should pass the previously active capture as parent; Dispose puts it back
			// as the active capture.
			owner._activeFallingObjectReplicationCapture = this;
		}

		public void Record(TowerDefenseGroundItemBase item, ObjectManagerConfig.OBJECT objectId, Vector2 position, double height, Vector2 velocity, double gravity)
		{
			_records.Add(new FallingObjectSpawnRecord
			{
				Item = item,
				ObjectId = objectId,
				Position = position,
				Height = height,
				Velocity = velocity,
				Gravity = gravity,
			});
		}

		public void Dispose()
		{
			var owner = _owner;
			// Clearing the owner first makes a second Dispose return at the validity check, so
			// records are never flushed twice.
			_owner = null;
			if (!IsInstanceValid(owner))
			{
				return;
			}
			// The parent is restored only if this capture is still active, so disposing out of
			// order never replaces a newer capture; its records are flushed either way.
			if (ReferenceEquals(owner._activeFallingObjectReplicationCapture, this))
			{
				owner._activeFallingObjectReplicationCapture = _parent;
			}
			owner.FlushFallingObjectSpawns(_records);
		}
	}

	private sealed class FallingObjectSpawnRecord
	{
		public TowerDefenseGroundItemBase Item;
		public ObjectManagerConfig.OBJECT ObjectId;
		public Vector2 Position;
		public double Height;
		public Vector2 Velocity;
		public double Gravity;
	}
}
