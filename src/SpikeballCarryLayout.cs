/// <summary>Where a carried spikeball sits on its carrier.</summary>
public static class SpikeballCarryLayout
{
    // Height above the carrier's feet: heightRatio of its body's hit box height.
    public static float GetCarryHeight(TowerDefenseCharacter carrier, float heightRatio) => carrier.WorldHitRect.Size.Y * heightRatio;
}
