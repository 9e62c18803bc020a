/*
 * Wraps a system-wide hook for foreground-window changes and passes each new foreground handle to
 * a callback until it is disposed. The hook is set in the constructor and removed at most once by
 * Dispose.
 */
using System;
using System.Runtime.InteropServices;

namespace MiriTro
{
    internal sealed class ForegroundWindowEvents : IDisposable
    {
        private delegate void WinEvent(IntPtr hook, uint kind, IntPtr hwnd, int obj, int child, uint thread, uint time);
        private const uint Foreground = 3;
        [DllImport("user32.dll")]
        private static extern IntPtr SetWinEventHook(uint first, uint last, IntPtr module, WinEvent callback, uint pid, uint thread, uint flags);
        [DllImport("user32.dll")]
        private static extern bool UnhookWinEvent(IntPtr hook);
        private readonly Action<IntPtr> notify;
        private readonly WinEvent callback;
        private IntPtr hook;
        private bool disposed;
        internal ForegroundWindowEvents(Action<IntPtr> notify)
        {
            this.notify = notify;
            // The delegate is held in a field so it stays reachable for as long as native code may
            // call it.
            callback = OnEvent;
            // Process and thread zero ask for events from every process; if the hook cannot be
            // set, hook stays zero and no events arrive.
            hook = SetWinEventHook(Foreground, Foreground, IntPtr.Zero, callback, 0, 0, 0);
        }
        private void OnEvent(IntPtr hook, uint kind, IntPtr hwnd, int obj, int child, uint thread, uint time)
        {
            // Only events about a whole window (object and child id zero) with a real handle are
            // passed on, and events arriving after Dispose are dropped.
            if (!disposed && kind == Foreground && hwnd != IntPtr.Zero && obj == 0 && child == 0) notify(hwnd);
        }
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (hook != IntPtr.Zero)
            {
                UnhookWinEvent(hook);
                hook = IntPtr.Zero;
            }
        }
    }
}
