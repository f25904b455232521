/*
 * Outcome of a mod command, as ExecuteCommand reports and counts it.
 */
namespace DALVEVAN.ModEditor.ModSystem;

public enum ValriLioCommandStatus { Completed, NoOp, Rejected, Cancelled, Failed }
