using Godot;

/// <summary>
/// Gives a character a ProduceComponent: num of produceType every produceInterval seconds, the
/// first after firstProduceShare of an interval.
/// </summary>
[GlobalClass, Tool]
public partial class ProduceComponentDefinition : CharacterComponentDefinition
{
    [Export] public float produceInterval = 24f;
    [Export] public int num = 25;
    [Export] public string produceType = "Sun";
    [Export] public float firstProduceShare = 0.25f;

    public override CharacterComponentRuntime CreateRuntime() => new ProduceComponent();
}
