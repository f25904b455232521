/*
 * A one-button notice popup whose True button only closes the dialog.
 */
using Godot;

public partial class DialogBoxShopCantSale : DialogPopup
{
	public override void _Ready()
	{
		base._Ready();
		// The % path needs TrueButton marked unique in this scene.
		GetNode<BaseButton>("%TrueButton").Pressed += TrueButtonPressed;
	}

	/// <summary>
	/// 商店卖出对话框的回话
	/// </summary>
	public void TrueButtonPressed()
	{
		CloseDialog();
	}
}
