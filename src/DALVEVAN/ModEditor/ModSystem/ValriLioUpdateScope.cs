/*
 * Declares three update scopes: All, Startup and ModManagement, in that order.
 */
namespace DALVEVAN.ModEditor.ModSystem;

public enum ValriLioUpdateScope { All, Startup, ModManagement }
