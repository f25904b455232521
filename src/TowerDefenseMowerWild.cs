/*
 * The mower drives its own lane and also four side tracks that fan out at fixed angles from the
 * point where it was launched. Each batch update works out every track's offset from the distance
 * travelled since launch plus the track's own portal translation, then checks water, portals and
 * the lane range before it places that track's sprite and applies hits. The track state
 * (translation, pending portal exit edge and sunk flag) goes through one write/read pair for both
 * multiplayer sync and variant saves. Portal and map-change callbacks adjust the launch origin so
 * that the offsets stay consistent.
 */
using System;
using Godot;
using Godot.Collections;

/// <summary>
/// 野生割草机：直线主体之外另有四条按角度扩散的边缘小车轨道。
/// 每条轨道独立处理门户传送与入水沉没。
/// </summary>
[Tool]
public partial class TowerDefenseMowerWild : TowerDefenseMower
{
    /// <summary>
    /// Angles in degrees; each entry's index is also the track's bit in the saved sunk mask. For
    /// example, at 15 degrees after travelling 200 units the track's y offset grows by 200 × tan
    /// 15° ≈ 53.6.
    /// </summary>
    private static readonly float[] SpreadAngles = [-15f, -7.5f, 7.5f, 15f];
    /// <summary>
    /// A slot stays null until its track is first active; after that the sprite is reused and only
    /// hidden, never freed.
    /// </summary>
    private readonly AdobeAnimateSprite[] _sideMowers = new AdobeAnimateSprite[SpreadAngles.Length];
    private readonly SplitTrack[] _splitTracks = new SplitTrack[SpreadAngles.Length];
    /// <summary>
    /// The spread of every track is measured from this x value.
    /// </summary>
    private float _launchX;

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint() || editorPreviewMode) return;
        _launchX = GetLogicalGlobalPosition().X; // 四条轨道都使用同一个相对发射原点
    }

    public override bool CrushesHugeTargets => true;

    public override bool CanCrushTarget(TowerDefenseCharacter character)
    {
        // Only opposite-camp targets can be crushed: zombies that are not hypnotized and not
        // bosses, or hypnotized plants; any other character returns false.
        return base.CanCrushTarget(character) && CheckDifferentCamp(character.camp) && character switch
        {
            TowerDefenseZombie => !character.instance.hypnoses && character.instance.zombiePhysique != TowerDefenseEnum.ZOMBIE_PHYSIQUE.BOSS,
            TowerDefensePlant => character.instance.hypnoses,
            _ => false,
        };
    }

    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);
        if (CachedEditorHint || !run || isDestroy || !CanStartRun()) return;

        var position = GetLogicalGlobalPosition();
        // Clamped at zero so that a mower behind its launch point gets no spread.
        float travelled = Mathf.Max(0, position.X - _launchX);
        var mainRect = WorldHitRect;
        var manager = TowerDefenseManager.Instance;
        var mapFeature = TowerDefenseManager.GetMapFeature();
        if (!GodotObject.IsInstanceValid(mapFeature)) return;
        int maxLine = manager.GetMapGridNum().Y;
        float rightBorder = mapFeature.config.edge.Z;
        // Only a single-player game or the host, with the hitbox on, teleports tracks and deals
        // hits; other peers only place sprites. The portal groups are fetched only in that case,
        // because TryGetSplitExit is reached only then.
        bool damage = IsHitBoxEnabled && (!Global.IsMultiplayerMode || MultiPlayerManager.IsHost);
        var levelPortals = damage ? GetTree().GetNodesInGroup("Portal") : null;
        var nutPortals = damage ? GetTree().GetNodesInGroup("PorTallnut") : null;

        for (int index = 0; index < _sideMowers.Length; index++)
        {
            var sprite = _sideMowers[index];
            // Taken by ref because SplitTrack is a struct; changes must write back into the array.
            ref var track = ref _splitTracks[index];
            if (track.Sunk)
            {
                if (sprite != null) sprite.Visible = false;
                continue;
            }

            // 小车只使用自身偏移轨迹。
            var relative = track.Translation + new Vector2(0, travelled * Mathf.Tan(Mathf.DegToRad(SpreadAngles[index])));
            var logical = position + relative;
            var grid = manager.GetMapGridPos(logical);
            var rect = new Rect2(mainRect.Position + relative, mainRect.Size);
            // A track outside rows 1..maxLine or past the right border is hidden for this update
            // but is not marked sunk.
            bool active = grid.Y >= 1 && grid.Y <= maxLine && logical.X <= rightBorder;

            // The track cannot enter another portal until its hit rect has moved past the right
            // end of the exit it came out of.
            if (track.ExitRightEdge.HasValue && rect.Position.X > track.ExitRightEdge.Value)
                track.ExitRightEdge = null;

            // Water is checked before portals, so a track that sinks never teleports. After a jump
            // the row, border and water checks run again at the exit point.
            if (active && !TrySinkTrack(ref track, mapFeature, grid, logical)
                && damage && !track.ExitRightEdge.HasValue
                && TryGetSplitExit(rect, grid.Y, levelPortals, nutPortals, out var exitRect, out var exitPosition))
            {
                // The jump is added to Translation for good: leaving from (400,200) at an exit of
                // (600,300) adds (200,100) to every later offset.
                var portalDelta = exitPosition - logical;
                track.Translation += portalDelta;
                track.ExitRightEdge = exitRect.End.X;
                relative += portalDelta;
                rect.Position += portalDelta;
                grid = manager.GetMapGridPos(exitPosition);
                active = grid.Y >= 1 && grid.Y <= maxLine && exitPosition.X <= rightBorder;
                if (active) TrySinkTrack(ref track, mapFeature, grid, exitPosition);
            }

            if (!active || track.Sunk)
            {
                if (sprite != null) sprite.Visible = false;
                continue;
            }

            if (sprite == null)
            {
                // Built from the same character config and added beside the main sprite, so it
                // shares that parent's transform.
                sprite = TowerDefenseManager.GetCharacterSprite(config.name);
                var container = this.sprite.GetParent();
                container.AddChild(sprite);
                sprite.SetAnimation(runAnimeClips, true);
                _sideMowers[index] = sprite;
            }
            // Placed relative to the main sprite's global position, not to the logical position.
            sprite.GlobalPosition = this.sprite.GlobalPosition + relative;
            sprite.timeScale = this.sprite.timeScale;
            sprite.Visible = true;
            if (damage) ProcessMowerHits(rect, grid.Y, relative);
        }
    }

    private bool TrySinkTrack(ref SplitTrack track, TowerDefenseBattleFeatureMap map, Vector2I grid, Vector2 position)
    {
        // A cell lookup that returns null counts as dry; a mower that can travel in water never
        // sinks.
        if (CanTravelInWater || map.GetPlantGridCell(grid)?.isWater != true) return false;
        track.Sunk = true;
        var splash = CreateSplash();
        if (GodotObject.IsInstanceValid(splash))
        {
            splash.gridPos = grid;
            splash.GlobalPosition = position;
        }
        return true;
    }

    /// <summary>
    /// Level portals are tried before plant portals, and the first one that reports an exit wins.
    /// </summary>
    private static bool TryGetSplitExit(Rect2 hitRect, int line, Array<Node> levelPortals, Array<Node> plantPortals,
                                        out Rect2 exitRect, out Vector2 exitPosition)
    {
        foreach (var node in levelPortals)
            if (node is TowerDefensePortal portal && portal.TryGetExit(hitRect, line, out exitRect, out exitPosition))
                return true;
        foreach (var node in plantPortals)
            if (node is TowerDefensePlantPorTallnut nut && nut.TryGetExit(hitRect, line, out exitRect, out exitPosition))
                return true;
        exitRect = default;
        exitPosition = default;
        return false;
    }

    protected override bool HasReachedExit(float edgeX, Vector2 position)
    {
        // The exit counts as reached only when the main body and every track that has not sunk are
        // past edgeX.
        if (!base.HasReachedExit(edgeX, position)) return false;
        foreach (var track in _splitTracks)
            if (!track.Sunk && position.X + track.Translation.X <= edgeX) return false;
        return true;
    }

    protected override void OnPortalTeleported(Vector2 displacement)
    {
        // The origin moves with the body so the travelled distance, and with it the spread, does
        // not change on a teleport. Subtracting the jump keeps the side tracks where they are in
        // the world.
        _launchX += displacement.X;
        if (!run) return;
        for (int index = 0; index < _splitTracks.Length; index++)
            _splitTracks[index].Translation -= displacement;
    }

    internal override void RepositionMovementForChangedMap(TowerDefenseBattleFeatureMap map, TowerDefenseMapConfig previous,
                                                           Vector2 source, Vector2 destination, int row)
    {
        // A running mower projects its origin onto the changed map in its row; otherwise the
        // origin resets to the destination. Pending exit edges belonged to the old map, so they
        // are cleared.
        _launchX = run ? map.ProjectToChangedMap(previous, new Vector2(_launchX, source.Y), row).X : destination.X;
        for (int index = 0; index < _splitTracks.Length; index++)
            _splitTracks[index].ExitRightEdge = null;
    }

    internal override void WriteMovementSyncState(Dictionary state, Vector2 position)
    {
        state["launch_x"] = _launchX;
        WriteSplitTracks(state);
    }

    internal override void ReadMovementSyncState(Dictionary state, Vector2 position)
    {
        // A missing key falls back to the current x, which gives zero spread.
        _launchX = state.GetValueOrDefault("launch_x", position.X).AsSingle();
        ReadSplitTracks(state);
    }

    public override Dictionary ExportVariantSave()
    {
        var data = base.ExportVariantSave();
        data["launchX"] = _launchX;
        WriteSplitTracks(data);
        return data;
    }

    public override void ImportVariantSave(Dictionary data)
    {
        base.ImportVariantSave(data);
        _launchX = data.GetValueOrDefault("launchX", GetLogicalGlobalPosition().X).AsSingle();
        ReadSplitTracks(data);
    }

    private void WriteSplitTracks(Dictionary data)
    {
        // Bit i is set when track i has sunk; the key is written only if some bit is set.
        int sunk = 0;
        for (int index = 0; index < _splitTracks.Length; index++)
            if (_splitTracks[index].Sunk) sunk |= 1 << index;
        if (sunk != 0) data["split_sunk"] = sunk;
        // If every track is in its default state the array is left out, and reading then keeps the
        // cleared tracks.
        if (System.Array.TrueForAll(_splitTracks, track => track.Translation == Vector2.Zero && !track.ExitRightEdge.HasValue)) return;

        // 每颗小车保存 x、y 与当前门口右边界；版本较旧的存档读取时会使用默认的无传送状态。
        var tracks = new global::Godot.Collections.Array();
        foreach (var track in _splitTracks)
        {
            tracks.Add(track.Translation.X);
            tracks.Add(track.Translation.Y);
            // A missing edge is stored as a nil Variant, so each track always takes exactly three
            // entries.
            tracks.Add(track.ExitRightEdge ?? default(Variant));
        }
        data["split_tracks"] = tracks;
    }

    private void ReadSplitTracks(Dictionary data)
    {
        // Cleared first, so keys that are absent give the default state instead of the previous
        // values.
        System.Array.Clear(_splitTracks);
        int sunk = data.GetValueOrDefault("split_sunk", 0).AsInt32();
        for (int index = 0; index < _splitTracks.Length; index++)
            _splitTracks[index].Sunk = (sunk & 1 << index) != 0;
        if (!data.TryGetValue("split_tracks", out var value) || value.VariantType != Variant.Type.Array) return;
        var tracks = value.AsGodotArray();
        // An array of the wrong length is ignored as a whole; a translation that is not finite, or
        // an exit that is not a finite float, stays at its default.
        if (tracks.Count != _splitTracks.Length * 3) return;
        for (int index = 0; index < _splitTracks.Length; index++)
        {
            int offset = index * 3;
            var translation = new Vector2(tracks[offset].AsSingle(), tracks[offset + 1].AsSingle());
            if (translation.IsFinite()) _splitTracks[index].Translation = translation;
            var exit = tracks[offset + 2];
            if (exit.VariantType == Variant.Type.Float && float.IsFinite(exit.AsSingle()))
                _splitTracks[index].ExitRightEdge = exit.AsSingle();
        }
    }

    /// <summary>边缘小车的传送与入水状态。</summary>
    private struct SplitTrack
    {
        /// <summary>
        /// Offset gathered from portal jumps and from teleports of the main body; the angle-based
        /// spread is added on top of it.
        /// </summary>
        public Vector2 Translation;
        /// <summary>
        /// Right end of the last exit rect; while it is set, the track ignores portals.
        /// </summary>
        public float? ExitRightEdge;
        /// <summary>
        /// Once set, only reading saved or synced state clears it.
        /// </summary>
        public bool Sunk;
    }
}
