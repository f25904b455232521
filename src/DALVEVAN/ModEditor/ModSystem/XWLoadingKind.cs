/*
 * Declares three loading states: Loading, Ready and Failed, in that order.
 */
namespace DALVEVAN.ModEditor.ModSystem;

public enum XWLoadingKind { Loading, Ready, Failed }
