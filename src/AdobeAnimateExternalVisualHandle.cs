/// <summary>
/// A visual drawn with a character's sprite group from outside its animation (status bubbles,
/// attached sprites), kept so it can be detached again.
/// </summary>
public sealed class AdobeAnimateExternalVisualHandle
{
}
