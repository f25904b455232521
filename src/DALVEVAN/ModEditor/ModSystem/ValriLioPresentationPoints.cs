/*
 * Defines UI notification points whose payload is either a mounted control with its lifetime, kind
 * and optional entity, content key and card, or the viewport size after a layout change. Each
 * point is created once with a string id and local authority, and all are created together at
 * module load.
 */
using Godot;

namespace DALVEVAN.ModEditor.ModSystem;

public sealed record ValriLioUiSurface(Control Root, ValriLioLifetime Lifetime, string Kind, ValriLioEntityHandle Entity = default, string ContentKey = "", ValriLioCardHandle Card = default);

public sealed record ValriLioLayoutState(Vector2 ViewportSize);

public static class ValriLioPresentationPoints
{
    /// <summary>
    /// Reading one static field runs the class's static initializer, which creates every point in
    /// declaration order, so registration happens at module load rather than on first use.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Install()
    {
        _ = MainMenu;
    }

    public static readonly ValriLioEventPoint<ValriLioUiSurface> MainMenu = ValriLioExtensionCatalog.Notification<ValriLioUiSurface>(
        "ui.main-menu.mount.v3", ValriLioAuthority.Local, true);

    public static readonly ValriLioEventPoint<ValriLioUiSurface> BattleHud = ValriLioExtensionCatalog.Notification<ValriLioUiSurface>(
        "ui.battle-hud.mount.v3", ValriLioAuthority.Local, true);

    public static readonly ValriLioEventPoint<ValriLioUiSurface> CharacterOverlay = ValriLioExtensionCatalog.Notification<ValriLioUiSurface>(
        "ui.character-overlay.mount.v3", ValriLioAuthority.Local, true);

    public static readonly ValriLioEventPoint<ValriLioUiSurface> CardAugment = ValriLioExtensionCatalog.Notification<ValriLioUiSurface>(
        "ui.card.mount.v3", ValriLioAuthority.Local, true);

    public static readonly ValriLioEventPoint<ValriLioLayoutState> LayoutChanged = ValriLioExtensionCatalog.Notification<ValriLioLayoutState>(
        "ui.layout.changed.v3", ValriLioAuthority.Local, true);
}
