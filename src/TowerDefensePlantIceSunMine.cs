/*
 * Acts as a plant that, when its explode component fires, applies a cold effect on its grid cell
 * and launches a sun. The readyTime value is kept in a field and pushed to the potato component
 * both in _Ready and in the setter once the node is ready. Explode is subscribed in _Ready,
 * dropped in _ExitTree and re-added in _EnterTree on later entries. readyTime is the only value
 * saved and restored.
 */
using Godot;

[Tool]
public partial class TowerDefensePlantIceSunMine : TowerDefensePlant {

  private PotatoComponent _potatoComponent;
  private ExplodeComponent _explodeComponent;

  /// <summary>
  ///   触发事件列表
  /// </summary>
  [Export]
  public Godot.Collections.Array<TowerDefenseCharacterEventBase> eventList = new();

  /// <summary>
  ///   爆炸准备时间
  /// </summary>
  private double _readyTime = 15f;

  [Export]
  public double readyTime {
    get => _readyTime;
    set {
      _readyTime = value;
      // Before _Ready has fetched the component, the value is only stored, and _Ready applies it
      // later.
      if (IsNodeReady() == false || _potatoComponent?.IsReleased != false) {
        return;
      }


      if (_potatoComponent?.IsReleased == false) {
        _potatoComponent.readyTime = (float)value;
      }
    }
  }

  public override void _Ready() {
    base._Ready();
    if (Engine.IsEditorHint()) {
      return;
    }


    _potatoComponent = componentManager.GetRuntime<PotatoComponent>();

    if (_potatoComponent?.IsReleased == false) {
      _potatoComponent.readyTime = (float)readyTime;
    }

    _explodeComponent = componentManager.GetRuntime<ExplodeComponent>();

    // The subscription is made here because _EnterTree skips the first entry, when the node is not
    // yet ready.
    _explodeComponent.OnExplode += Explode;
  }

  public override void _EnterTree() {
    base._EnterTree();
    // Only re-entries after _Ready re-add the handler that _ExitTree removed.
    if (IsNodeReady() == false || Engine.IsEditorHint()) {
      return;
    }


    if (_explodeComponent?.IsReleased == false) {
      _explodeComponent.OnExplode += Explode;
    }
  }

  public override void _ExitTree() {
    base._ExitTree();

    if (_explodeComponent?.IsReleased == false) {
      _explodeComponent.OnExplode -= Explode;
    }
  }

  public void ReadyRise() {
    _potatoComponent.ReadyRise();
  }

  public void Explode() {
    CreateColdEffect(camp, gridPos, eventList);

    var position = GetLogicalGlobalPosition();
    // Hypnoses selects a brain sun instead of a normal sun. Both move by gravity with an upward
    // speed of 400 and a random sideways speed between -50 and 50.
    if (instance.hypnoses) {
      BrainSunCreate(position,
                     50,
                     TowerDefenseEnum.SUN_MOVING_METHOD.GRAVITY,
                     new Vector2((float)GD.RandRange(-50d, 50d), -400),
                     980,
                     -1);
    } else {
      SunCreate(position,
                50,
                TowerDefenseEnum.SUN_MOVING_METHOD.GRAVITY,
                new Vector2((float)GD.RandRange(-50d, 50d), -400),
                980,
                -1);
    }
  }

  public override void Cover(TowerDefenseCharacter character) {
    base.Cover(character);


    // Covering a sun mine that has already risen makes this plant rise too.
    if (character.config.name == "PlantSunMine") {
      var sunMine = character as TowerDefensePlantSunMine;
      if (sunMine != null && sunMine.potatoComponent.rise) {
        ReadyRise();
      }
    }
  }

  public override Godot.Collections.Dictionary ExportVariantSave() {
    return new Godot.Collections.Dictionary {
      { nameof(readyTime), readyTime }
    };
  }


  public override void ImportVariantSave(Godot.Collections.Dictionary data) {
    // A missing key falls back to 15, matching the field's default.
    readyTime = data.ContainsKey(nameof(readyTime)) ? data[nameof(readyTime)].AsDouble() : 15d;
  }
}
