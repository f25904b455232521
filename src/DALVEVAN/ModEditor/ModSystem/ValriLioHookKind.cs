/*
 * Lists the hook kinds: Before, After, Replace and Subscribe.
 */
namespace DALVEVAN.ModEditor.ModSystem;

public enum ValriLioHookKind { Before, After, Replace, Subscribe }
