/// <summary> Marks a node whose axis-aligned collision boxes an editor preview may draw. </summary>
public interface IAabbCollisionPreview2D
{
}
