using Godot;

/// <summary>
/// Its character's ground shadow: a soft ellipse under the body, scaled by saveShadowScale and
/// by how far the body is scaled from saveTransformPointScale.
/// </summary>
public class ShadowComponent : CharacterComponentRuntime
{
    public Vector2 saveShadowScale = Vector2.One;
    public Vector2 saveTransformPointScale = Vector2.One;
    // A shadow switched off for good (a copy that has its own).
    public bool shadowDisabled;
    private Sprite2D _sprite;

    protected override void OnBound()
    {
        if (ComponentDefinition is ShadowComponentDefinition definition)
            saveShadowScale = definition.shadowScale;
        Init();
    }

    /// <summary>Takes the body's scale now as the one the shadow was made for.</summary>
    public void Init()
    {
        if (GodotObject.IsInstanceValid(Owner.transformPoint))
            saveTransformPointScale = Owner.transformPoint.Scale;
        MarkDirty();
    }

    /// <summary>Brings the shadow up to date with the body.</summary>
    public void MarkDirty()
    {
        if (IsReleased || !GodotObject.IsInstanceValid(Owner))
            return;
        if (!GodotObject.IsInstanceValid(_sprite))
        {
            _sprite = new Sprite2D { Texture = TowerDefenseShadowMultiMeshRenderer.DefaultShadowTexture, ShowBehindParent = true };
            Owner.AddChild(_sprite);
        }
        Vector2 body = GodotObject.IsInstanceValid(Owner.transformPoint) ? Owner.transformPoint.Scale : Vector2.One;
        Vector2 ratio = new(saveTransformPointScale.X == 0 ? 1 : Mathf.Abs(body.X / saveTransformPointScale.X),
            saveTransformPointScale.Y == 0 ? 1 : Mathf.Abs(body.Y / saveTransformPointScale.Y));
        _sprite.Position = (ComponentDefinition as ShadowComponentDefinition)?.offset ?? Vector2.Zero;
        _sprite.Scale = saveShadowScale * ratio;
        _sprite.Visible = !shadowDisabled;
    }

    public void SetShadowVisible(bool visible)
    {
        MarkDirty();
        if (GodotObject.IsInstanceValid(_sprite))
            _sprite.Visible = visible && !shadowDisabled;
    }

    /// <summary>
    /// The shadow's texture and the global transform of its unit quad (centred on the origin),
    /// for markers drawn around it.
    /// </summary>
    public bool TryGetDrawQuad(out Texture2D texture, out Transform2D transform)
    {
        texture = null;
        transform = default;
        if (IsReleased || !GodotObject.IsInstanceValid(_sprite) || !_sprite.Visible)
            return false;
        texture = _sprite.Texture;
        Transform2D global = _sprite.GlobalTransform;
        Vector2 size = texture.GetSize();
        transform = new Transform2D(global.X * size.X, global.Y * size.Y, global.Origin);
        return true;
    }

    protected override void OnRuntimeReleased()
    {
        if (GodotObject.IsInstanceValid(_sprite))
            _sprite.QueueFree();
        _sprite = null;
    }
}
