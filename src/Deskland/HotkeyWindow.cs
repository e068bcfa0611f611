/*
 * Keeps a hidden window whose only job is to own one global hotkey. The constructor forces the
 * handle to exist and Register binds a key combination to it under id 1. WndProc turns each
 * matching WM_HOTKEY into a Pressed event, and Dispose releases the registration while the handle
 * still exists.
 */
using System;
using System.Windows.Forms;

// 接收全局快捷键（WM_HOTKEY）的隐藏窗口。
internal sealed class HotkeyWindow : Control
{
    private const int WmHotkey = 0x0312;
    private const int HotkeyId = 1;
    private bool registered;

    public event EventHandler Pressed;

    public HotkeyWindow()
    {
        // The control is never shown, so the handle is created here; Register needs a real window
        // for WM_HOTKEY to be posted to.
        CreateHandle();
    }

    public bool Register(uint modifiers, Keys key)
    {
        // The key is cast to its virtual-key code; the call returns false when another program
        // already holds the same combination.
        registered = Native.RegisterHotKey(Handle, HotkeyId, modifiers, (uint)key);
        return registered;
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmHotkey && m.WParam.ToInt32() == HotkeyId)
        {
            // Reading the event into a local keeps the null check and the call on the same
            // delegate.
            EventHandler pressed = Pressed;
            if (pressed != null) pressed(this, EventArgs.Empty);
            // The hotkey message is consumed here and not passed to the base handler.
            return;
        }
        base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing)
    {
        // Unregistering must come before base.Dispose destroys the handle; IsHandleCreated skips
        // it when no handle exists.
        if (registered && IsHandleCreated) Native.UnregisterHotKey(Handle, HotkeyId);
        registered = false;
        base.Dispose(disposing);
    }
}
