using System.Collections.Generic;
using Godot;

// The trio ambushes of the BungiTrioSpawn and CoralTrioSpawn level events.
public partial class TowerDefenseBattleFeatureWave
{
    /// <summary>
    /// Three zombies from the wave last sent (a normal zombie before the first) land at once on
    /// three free rows of the field's back half: dropped by bungee on land cells, or rising out of
    /// water cells when water is set.
    /// </summary>
    public void ScheduleTrioAmbush(bool water)
    {
        var manager = TowerDefenseManager.Instance;
        Vector2I gridNum = manager.GetMapGridNum();
        var rows = new List<Vector2I>();
        for (int y = 1; y <= gridNum.Y; y++)
        {
            if (!manager.GetMapLineUse(y)) continue;
            var cells = new List<Vector2I>();
            for (int x = gridNum.X / 2 + 1; x <= gridNum.X; x++)
                if (TowerDefenseManager.GetMapCell(new Vector2I(x, y)) is { } cell && cell.isWater == water)
                    cells.Add(cell.gridPos);
            if (cells.Count > 0) rows.Add(cells[GD.RandRange(0, cells.Count - 1)]);
        }
        var names = currentWave > 0 && currentWave <= _waveList.Count ? _waveList[currentWave - 1].AsGodotArray() : new Godot.Collections.Array();
        for (int i = 0; i < 3 && rows.Count > 0; i++)
        {
            Vector2I gridPos = rows[GD.RandRange(0, rows.Count - 1)];
            rows.Remove(gridPos);
            string name = names.Count > 0 ? names.PickRandom().AsString() : "ZombieNormal";
            if (!water) manager.BungiSpawn(name, gridPos);
            else SpawnZombie(name, gridPos, null)?.Rise(1, 0, true, true, 150, false);
        }
    }
}
