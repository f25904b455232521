using System.Collections.Generic;
using Godot;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// Mounts mod UI on game nodes: each mount adds a mouse-transparent Control to the node and raises
/// its presentation point; unmounting cleans the surface's lifetime, which frees the Control and
/// whatever the mods tracked on it.
/// </summary>
internal static class ValriLioPresentation
{
    private static readonly Dictionary<ulong, ValriLioLifetime> Mounts = [];

    internal static void MountCharacter(TowerDefenseCharacter character)
        => Mount(character, ValriLioPresentationPoints.CharacterOverlay, "character", ValriLioCharacters.GetHandle(character), character.config?.name ?? "");

    internal static void MountCard(TowerDefenseInGamePacketShow card)
        => Mount(card, ValriLioPresentationPoints.CardAugment, "card", default, card.config?.saveKey ?? "", ValriLioCards.GetHandle(card));

    internal static void UnmountCharacter(TowerDefenseCharacter character) => Unmount(character);

    internal static void UnmountCard(TowerDefenseInGamePacketShow card) => Unmount(card);

    /// <summary>Also used for the main menu and battle HUD surfaces. A node is mounted at most once.</summary>
    internal static void Mount(Node host, ValriLioEventPoint<ValriLioUiSurface> point, string kind,
        ValriLioEntityHandle entity = default, string contentKey = "", ValriLioCardHandle card = default)
    {
        if (!GodotObject.IsInstanceValid(host) || !ValriLioExtensions.HasHandlers(point.Id) || Mounts.ContainsKey(host.GetInstanceId())) return;
        var lifetime = new ValriLioLifetime("presentation:" + kind);
        var root = lifetime.TrackNode(new Control { Name = "ModSurface", MouseFilter = Control.MouseFilterEnum.Ignore });
        host.AddChild(root);
        Mounts[host.GetInstanceId()] = lifetime;
        ValriLioExtensions.Notify(point, new ValriLioUiSurface(root, lifetime, kind, entity, contentKey, card),
            ValriLioExtensions.CreateEventContext(ValriLioEventOrigin.Gameplay, ValriLioAuthority.Local, kind + "-mount"));
    }

    internal static void Unmount(Node host)
    {
        if (!GodotObject.IsInstanceValid(host) || !Mounts.Remove(host.GetInstanceId(), out var lifetime)) return;
        foreach (var error in lifetime.Cleanup())
            GD.PushWarning($"[Mod] 界面清理失败：{error.GetBaseException().Message}");
    }
}
