/// <summary>
/// How far ResourceManager has loaded the gameplay tables.
/// </summary>
public enum GameplayResourceLoadState
{
    NotLoaded,
    Loading,
    Ready,
}
