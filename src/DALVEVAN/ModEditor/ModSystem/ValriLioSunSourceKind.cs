/*
 * Declares two sun source kinds, Plant and Zombie, in that order.
 */
namespace DALVEVAN.ModEditor.ModSystem;

public enum ValriLioSunSourceKind { Plant, Zombie }
