/*
 * How a buff changed when ValriLioCombat.Effect reports it.
 */
namespace DALVEVAN.ModEditor.ModSystem;

public enum ValriLioEffectChange { Applied, Refreshed, Removed }
