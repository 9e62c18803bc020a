/*
 * Watches a single window of a known process and reports it as moved or gone. The constructor
 * first checks that the handle still belongs to the expected process, then registers hooks limited
 * to that process and the window's own thread. OnEvent filters out other windows on that thread
 * and maps the raw events to Move or Gone, and Dispose removes every hook that was set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MiriTro
{
    internal sealed class AttachedWindowEvents : IDisposable
    {
        private delegate void WinEvent(IntPtr hook, uint kind, IntPtr hwnd, int obj, int child, uint thread, uint time);
        private const uint Destroy = 0x8001, Hide = 0x8003, Location = 0x800B, Minimize = 0x0016, MoveEnd = 0x000B;
        [DllImport("user32.dll")]
        private static extern IntPtr SetWinEventHook(uint first, uint last, IntPtr module, WinEvent callback, uint pid, uint thread, uint flags);
        [DllImport("user32.dll")]
        private static extern bool UnhookWinEvent(IntPtr hook);
        private readonly IntPtr target;
        private readonly Action<AttachedWindowEvent> notify;
        private readonly WinEvent callback;
        private readonly List<IntPtr> hooks = new List<IntPtr>();
        private bool disposed;
        internal AttachedWindowEvents(IntPtr target, uint pid, Action<AttachedWindowEvent> notify)
        {
            this.target = target;
            this.notify = notify;
            // Keeping the delegate in a field keeps it reachable while the native hooks may still
            // call it.
            callback = OnEvent;
            uint ownerPid;
            uint thread = SceneMonitor.GetWindowThreadProcessId(target, out ownerPid);
            // A zero thread or a different owner means the handle is stale or reused, so no hooks
            // are set and the object never reports anything.
            if (thread == 0 || ownerPid != pid) return;
            Register(Location, Location, pid, thread);
            // This range runs from 0x8001 to 0x8003, so it also delivers the value between them,
            // which OnEvent ignores.
            Register(Destroy, Hide, pid, thread);
            Register(Minimize, Minimize, pid, thread);
            Register(MoveEnd, MoveEnd, pid, thread);
        }
        private void Register(uint first, uint last, uint pid, uint thread)
        {
            IntPtr hook = SetWinEventHook(first, last, IntPtr.Zero, callback, pid, thread, 0);
            // Failed registrations are skipped, so fewer hooks than requested may be active.
            if (hook != IntPtr.Zero) hooks.Add(hook);
        }
        private void OnEvent(IntPtr hook, uint kind, IntPtr hwnd, int obj, int child, uint thread, uint time)
        {
            if (disposed || hwnd != target || obj != 0 || child != 0) return;
            // A hide event counts as Gone only if the window is still invisible when the callback
            // runs.
            if (kind == Location || kind == MoveEnd) notify(AttachedWindowEvent.Move);
            else if (kind == Destroy || kind == Minimize || (kind == Hide && !SceneMonitor.IsWindowVisible(hwnd))) notify(AttachedWindowEvent.Gone);
        }
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            foreach (IntPtr hook in hooks) UnhookWinEvent(hook);
            hooks.Clear();
        }
    }
}
