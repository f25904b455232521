/*
 * A node that runs a mod's callback on the first press of a named input action, ignoring echoes.
 * It acts only while its session is the current one and its owner is active. A thrown callback
 * disables the listener and reports through Fault.
 */
using System;
using System.Collections.Concurrent;
using Godot;

namespace DALVEVAN.ModEditor.ModSystem;

public sealed partial class ValriLioInputListener : Node
{
    internal string OwnerId = "";
    internal ValriLioRuntimeSession? Session;
    internal string ActionName = "";
    internal Action? Pressed;
    internal Action<Exception>? Fault;
    internal bool Consume;
    internal bool Active = true;

    public override void _UnhandledInput(InputEvent input)
    {
        if (!Active || !ReferenceEquals(Session, ValriLioRuntimeSession.Current) ||
            Session?.IsOwnerActive(OwnerId) != true || !input.IsActionPressed(ActionName) ||
            input.IsEcho()) return;
        var focus = GetViewport().GuiGetFocusOwner();
        // Skipped while a text field has focus, so typing does not fire actions.
        if (focus is LineEdit or TextEdit) return;
        try
        {
            using var _ = ValriLioExtensions.EnterOperation();
            using var __ = ValriLioExtensions.EnterCallback(
                OwnerId, false, ValriLioExtensions.CreateEventContext(
                    ValriLioEventOrigin.Gameplay, ValriLioAuthority.Local,
                    "input:" + ActionName) with { SourceMod = OwnerId });
            Pressed!();
        }
        catch (Exception error)
        {
            // After a throw, the listener stops handling unhandled input for good.
            Active = false;
            SetProcessUnhandledInput(false);
            Fault!(error);
        }
        // Input is still consumed on the faulting press.
        if (Consume) GetViewport().SetInputAsHandled();
    }
}
