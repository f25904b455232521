/*
 * Lists the network message kinds: Request and Broadcast.
 */
namespace DALVEVAN.ModEditor.ModSystem;

public enum ValriLioMessageKind { Request, Broadcast }
