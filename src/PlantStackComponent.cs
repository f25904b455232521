/*
 * Runtime component that lets its owning plant take another plant stacked on it. CanStackPlant
 * defers to the plant's own stack rule, and TryStackPlant adds a gameplay-authority gate. Pointer
 * presses pass interaction checks, skip the packet bank and must land on one of the plant's cells;
 * then the held packet is submitted through the pick control. The parent reference is set on bind
 * and cleared on detach or release.
 */
using Godot;

public sealed class PlantStackComponent : CharacterComponentRuntime
{
    public const string DefaultPlacementKind = "plant_stack";

    private TowerDefensePlant _parent;

    protected override bool AllowInputOutsideComponentBattlefield => true;
    internal override bool WantsInput => true;

    private PlantStackComponentDefinition Definition => ComponentDefinition as PlantStackComponentDefinition;

    /// <summary>
    /// Falls back to DefaultPlacementKind when no definition is attached or its kind is null, empty
    /// or whitespace.
    /// </summary>
    public string placementKind =>
        string.IsNullOrWhiteSpace(Definition?.placementKind)
            ? DefaultPlacementKind
            : Definition.placementKind;

    protected override void OnBound()
    {
        // This is null when the owner is not a TowerDefensePlant; later paths check _parent with
        // IsInstanceValid first, so the component then does nothing.
        _parent = Owner as TowerDefensePlant;
    }

    protected override void OnDetaching(ComponentDetachReason reason)
    {
        _parent = null;
    }

    protected override void OnRuntimeReleased()
    {
        _parent = null;
    }

    public bool CanStackPlant(TowerDefensePacketConfig packet)
    {
        // Short-circuit order matters: the validity check guards the member accesses on _parent
        // that follow it.
        return GodotObject.IsInstanceValid(_parent)
            && _parent.hasOwnStackRule
            && _parent.CanStackPlant(packet);
    }

    public bool TryStackPlant(TowerDefensePacketConfig packet)
    {
        // Without gameplay authority this always returns false, even when the packet would fit.
        if (!TowerDefenseManager.HasGameplayAuthority || !CanStackPlant(packet))
        {
            return false;
        }

        return _parent.TryStackPlant(packet);
    }

    internal override void ProcessInput(InputEvent inputEvent)
    {
        if (!CanInteract() || !IsPointerPress(inputEvent))
        {
            return;
        }

        // Presses over the packet bank never start a placement, even if they also map to a grid
        // cell.
        if (IsPointerInPacketBankArea(inputEvent))
        {
            return;
        }

        // The press must resolve to an in-map cell that this plant occupies, either its anchor
        // cell or one of its extend cells.
        if (!TryResolvePointerGrid(inputEvent, out Vector2I gridPos) || !ContainsGridPosition(gridPos))
        {
            return;
        }

        PacketPickControl pickControl = TowerDefenseManager.Instance.GetPacketPickControl();
        TowerDefenseInGamePacketShow pack = GodotObject.IsInstanceValid(pickControl) ? pickControl.packetPick : null;

        // Placement continues only while the pick control holds a valid packet whose config this
        // plant can stack.
        if (!GodotObject.IsInstanceValid(pack) || !CanStackPlant(pack.config))
        {
            return;
        }

        RequestStackPlacement(pickControl);
    }

    private void RequestStackPlacement(PacketPickControl pickControl)
    {
        TowerDefenseBattleFeatureMap feature = TowerDefenseManager.GetMapFeature();
        // On column maps every placement collected for the plant's column is processed; otherwise
        // one placement targets this plant's cell with this plant and placementKind.
        System.Collections.Generic.List<TowerDefenseInGamePacketShow.ColumnPlacement> placements =
            GodotObject.IsInstanceValid(feature) && feature.isPlantColumn
                ? pickControl.CollectColumnPlacements(_parent.gridPos.X)
                : [new TowerDefenseInGamePacketShow.ColumnPlacement(_parent.gridPos, _parent, placementKind)];

        // On failure the method returns before Release, so the picked packet is not released.
        if (!pickControl.ProcessColumnPlacements(placements))
        {
            return;
        }

        if (Global.IsEditor && SceneManager.CurrentScene == "LevelEditorStage")
        {
            LevelEditorMapEditor.instance.levelConfig.canExport = false;
            return;
        }

        pickControl.Release();
    }

    private bool CanInteract()
    {
        // Any failed gate returns false: an inactive runtime, a plant not in play, in editor
        // preview or unable to run abilities, the level editor stage, a multiplayer non-host, or a
        // stopped game.
        if (!Alive || Lifecycle != ComponentRuntimeLifecycle.Active || !GodotObject.IsInstanceValid(_parent))
        {
            return false;
        }

        if (!_parent.inGame || _parent.editorPreviewMode || !_parent.CanRunAbility())
        {
            return false;
        }

        if (Global.IsEditor && SceneManager.CurrentScene == "LevelEditorStage")
        {
            return false;
        }

        if (Global.IsMultiplayerMode && !MultiPlayerManager.IsHost)
        {
            return false;
        }

        return GodotObject.IsInstanceValid(TowerDefenseManager.Instance)
            && TowerDefenseManager.Instance.IsGameRunning();
    }

    private static bool IsPointerPress(InputEvent inputEvent)
    {
        // Either the Press action or a touch-down counts; touch releases are rejected.
        return inputEvent != null
            && (inputEvent.IsActionPressed("Press") || inputEvent is InputEventScreenTouch touch && touch.Pressed);
    }

    private static bool IsPointerInPacketBankArea(InputEvent inputEvent)
    {
        // Events without a screen position are never treated as inside the bank.
        if (inputEvent is not InputEventScreenTouch and not InputEventMouse)
        {
            return false;
        }

        Vector2 screenPos = inputEvent is InputEventScreenTouch touch
            ? touch.Position
            : inputEvent is InputEventMouse mouse
                ? mouse.Position
                : Vector2.Zero;
        return TowerDefenseManager.IsPointerInPacketBankArea(screenPos);
    }

    private static bool TryResolvePointerGrid(InputEvent inputEvent, out Vector2I gridPos)
    {
        gridPos = default;
        if (!GodotObject.IsInstanceValid(TowerDefenseManager.Instance))
        {
            return false;
        }

        Vector2 screenPos = inputEvent is InputEventScreenTouch touch
            ? touch.Position
            : inputEvent is InputEventMouse mouse
                ? mouse.Position
                : Vector2.Zero;
        TowerDefenseBattleFeatureMap map = TowerDefenseManager.GetMapFeature();
        CanvasItem mapControl = GodotObject.IsInstanceValid(map?.mapControl) ? map.mapControl : null;
        if (!GodotObject.IsInstanceValid(mapControl))
        {
            return false;
        }

        // The screen position goes through the map control's inverse canvas transform, so the grid
        // lookup works in map-local coordinates.
        Vector2 localPos = mapControl.GetCanvasTransform().AffineInverse() * screenPos;
        gridPos = TowerDefenseManager.Instance.GetMapGridPosFromMouse(localPos);
        // gridPos is filled even when it lies outside the map, but the false return tells the
        // caller to ignore it.
        return TowerDefenseManager.Instance.CheckMapGridPosIn(gridPos);
    }

    private bool ContainsGridPosition(Vector2I gridPos)
    {
        if (gridPos == _parent.gridPos)
        {
            return true;
        }

        if (_parent.config is not TowerDefensePlantConfig plantConfig)
        {
            return false;
        }

        // Extend offsets are relative to the anchor: with anchor (3,2) and offset (1,0), a press
        // on (4,2) gives (4,2)-(1,0)=(3,2), which matches.
        foreach (Vector2I extendOffset in plantConfig.extendGrid)
        {
            if (gridPos - extendOffset == _parent.gridPos)
            {
                return true;
            }
        }

        return false;
    }
}
