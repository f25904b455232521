using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;

/// <summary>
/// The shop dialog: lists the table's items of the current category in %Items; a purchase is
/// confirmed in the ShopSale dialog and made through the zen garden (ZenGardenShop).
/// </summary>
public partial class Shop : DialogBoxBase
{
    [Export] public Godot.Collections.Array<ShopItemStageConfig> items = [];

    // The garden screen binds the shop once; every shop opened while it stands sells into it.
    private static ZenGardenSession _garden;
    private static Func<string, Task> _plantPurchased;
    private string _category = "";
    private ShopItemStageConfig _selected;

    public string currentCategory
    {
        get => _category;
        set
        {
            _category = value;
            RefreshItems();
        }
    }

    /// <summary>
    /// plantPurchased gets the id of each plant a purchase adds, to build its visual.
    /// </summary>
    public void PrepareGarden(ZenGardenSession session, Func<string, Task> plantPurchased)
    {
        _garden = session;
        _plantPurchased = plantPurchased;
    }

    public override void _Ready()
    {
        GetNode<BaseButton>("%CloseButton").Pressed += () =>
        {
            AudioManager.Instance.AudioPlay("ShopClose");
            CloseDialog();
        };
        RefreshItems();
    }

    private void RefreshItems()
    {
        if (!IsInsideTree()) return;
        var list = GetNode<Container>("%Items");
        foreach (Node child in list.GetChildren()) child.QueueFree();
        foreach (var item in items.Where(item => item.category == _category))
        {
            var button = new Button { Text = $"{Tr(item.name)}\n{item.cost}", Icon = item.icon, FocusMode = FocusModeEnum.None };
            button.Pressed += () => ItemPressed(item);
            list.AddChild(button);
        }
    }

    private void ItemPressed(ShopItemStageConfig item)
    {
        // Stock and unlocks are checked by the garden when it buys; only the price is checked here.
        if (_garden.Coins < item.cost)
        {
            DialogManager.Instance.DialogCreate("ShopCantSale");
            return;
        }
        _selected = item;
        var dialog = (DialogBoxShopSale)DialogManager.Instance.DialogCreate("ShopSale");
        dialog.text = $"{Tr(item.name)}\n{item.cost}";
        dialog.Confirmed += Sale;
    }

    private async void Sale()
    {
        var before = _garden.State.Plants.Select(plant => plant.Id).ToHashSet();
        string message = await ZenGardenShop.Purchase(_garden, _selected);
        foreach (var plant in _garden.State.Plants.Where(plant => !before.Contains(plant.Id)).ToList())
            await _plantPurchased(plant.Id);
        BroadCastManager.Instance.BroadCastFloatCreate(message, Colors.Gold);
        if (IsInstanceValid(this)) RefreshItems();
    }
}
