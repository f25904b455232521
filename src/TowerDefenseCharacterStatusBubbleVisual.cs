using Godot;

/// <summary>
/// Shared helper for rendering animated status bubbles that ride inside a
/// character's head slot region.
/// </summary>
public static class TowerDefenseCharacterStatusBubbleVisual
{
    /// <summary>
    /// Instantiates a status bubble from <paramref name="scene"/> and mounts it
    /// inside <paramref name="character"/>'s head slot. Returns the existing
    /// sprite unchanged when one is already attached or when the
    /// scene or character is unavailable.
    /// </summary>
    public static AdobeAnimateSprite Attach(
            TowerDefenseCharacter character,
            PackedScene scene,
            AdobeAnimateSprite existing,
            Transform2D targetTransform
    )
    {
        // A valid existing bubble is returned as is, so repeated calls never stack bubbles.
        if (GodotObject.IsInstanceValid(existing) ||
            scene == null ||
            !GodotObject.IsInstanceValid(character))
        {
            return existing;
        }

        // Stays null when the character has no valid head slot, and null is passed on to the
        // attach call.
        AdobeAnimateSlot headSlot = null;
        if (GodotObject.IsInstanceValid(character.headSlot))
        {
            character.headSlot.Update();
            headSlot = character.headSlot;
        }

        var sprite = scene.Instantiate<AdobeAnimateSprite>();
        character.AttachAnimatedStatusVisual(sprite, headSlot, targetTransform);
        if (GodotObject.IsInstanceValid(character.sprite))
        {
            // Requests a redraw so the new bubble shows on the next frame.
            character.sprite.QueueRedraw();
        }

        return sprite;
    }

    /// <summary>
    /// Detaches and frees the bubble sprite, returning null for convenience.
    /// Safe to call with an invalid sprite — no-op when nothing is attached.
    /// </summary>
    public static AdobeAnimateSprite Detach(
            TowerDefenseCharacter character,
            AdobeAnimateSprite sprite
    )
    {
        // Always returns null, so callers can write the result back into their bubble field.
        if (!GodotObject.IsInstanceValid(sprite))
        {
            return null;
        }

        if (GodotObject.IsInstanceValid(character))
        {
            character.DetachAnimatedStatusVisual(sprite);
        }

        // The sprite is freed even when the character is no longer valid.
        sprite.QueueFree();
        return null;
    }
}
