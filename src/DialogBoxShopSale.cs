using System;
using Godot;

/// <summary>
/// The shop's purchase confirmation: the true button buys (Confirmed), the false button cancels.
/// </summary>
public partial class DialogBoxShopSale : DialogBoxBase
{
    public event Action Confirmed;

    public string text
    {
        get => GetNode<Label>("%Text").Text;
        set => GetNode<Label>("%Text").Text = value;
    }

    public override void _Ready()
    {
        GetNode<BaseButton>("%TrueButton").Pressed += TrueButtonPressed;
        GetNode<BaseButton>("%FalseButton").Pressed += FalseButtonPressed;
    }

    public void TrueButtonPressed()
    {
        Confirmed?.Invoke();
        CloseDialog();
    }

    public void FalseButtonPressed()
    {
        CloseDialog();
    }
}
