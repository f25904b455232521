/// <summary>
/// A dialog that pops up over the running scene (restart, shop notices); DialogManager opens it
/// like any other DialogBoxBase.
/// </summary>
public partial class DialogPopup : DialogBoxBase
{
}
