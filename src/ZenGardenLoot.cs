/*
 * Randomly picks, outside multiplayer, whether a garden reward drops and of which kind, checking
 * the current user's saved garden and still-uncollected drops so it cannot overfill; a parse
 * failure means no drop.
 */
using System;
using System.Linq;
using Godot;

public static class ZenGardenLoot
{
    public static bool TryPick(out ObjectManagerConfig.OBJECT id)
    {
        id = ObjectManagerConfig.OBJECT.NOONE;
        if (Global.IsMultiplayerMode) return false;
        // Only rolls 0–47 of 30000 drop (0.16%); 12–47 give chocolate and 0–11 a greenhouse plant,
        // so chocolate is three times as likely.
        int roll = System.Random.Shared.Next(30000);
        if (roll >= 48) return false;
        var saves = GameSaveManager.Instance;
        string name = saves.GetUserCurrent();
        if (string.IsNullOrEmpty(name) || !saves.GetUserDictionary(name).TryGetValue("ZenGarden", out var raw)) return false;
        try
        {
            var garden = ZenGardenSession.ReadSavedGarden(raw.AsString());
            bool chocolate = roll >= 12;
            int pending = saves.GetTree().GetNodesInGroup("Coin").OfType<TowerDefenseGardenReward>()
                .Count(item => !item.die && !item.isCollect && item.IsChocolate == chocolate);
            // Adding live uncollected drops keeps totals under the limit: 8 saved chocolate plus 2
            // pending reaches 10, so nothing drops.
            bool available = chocolate
                ? garden.HasSnail && garden.Chocolate + pending < 10
                : garden.Plants.Count(plant => plant.Garden == ZenGardenKind.Greenhouse) + pending < ZenGardenState.Capacity(ZenGardenKind.Greenhouse);
            if (!available) return false;
            id = chocolate ? ObjectManagerConfig.OBJECT.GARDEN_CHOCOLATE : ObjectManagerConfig.OBJECT.GARDEN_PLANT;
            return true;
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidOperationException)
        {
            GD.PushWarning("花园奖励未生成，原存档保持不变：" + exception.Message);
            return false;
        }
    }
}
