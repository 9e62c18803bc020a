/*
 * Reads the desktop layout and keeps the pet attached to another window. WindowTopology.Capture
 * walks the top-level windows from the top of the z-order, keeps the visible, on-screen windows of
 * other processes with their frames and scene facts, and returns them with the monitors in a
 * TopologySnapshot. TopologyOptions holds the user switches, reads and writes them as key=value
 * lines, and its exclusion list marks captured windows. WindowAttachment remembers the pet's
 * offset from a chosen window and, given that window's new frame, recomputes a Placement in the
 * same pose, or returns null once the pose no longer fits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;

namespace MiriTro
{
    internal static class TopologyText
    {
        /// <summary>
        /// Filled once by the static constructor from the embedded resource; lookups use ordinal,
        /// case-sensitive keys.
        /// </summary>
        private static readonly Dictionary<string, string> Values;

        static TopologyText()
        {
            Values = new Dictionary<string, string>(StringComparer.Ordinal);
            // Each line splits at its first '=': lines without one or starting with it are
            // skipped, a value may itself contain '=', and a repeated key keeps its last value. If
            // the resource is absent, the reader gets a null stream and type initialization fails.
            using (var reader = new System.IO.StreamReader(typeof(TopologyText).Assembly.GetManifestResourceStream("topology.zh-CN.txt")))
            {
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    int split = line.IndexOf('=');
                    if (split > 0) Values[line.Substring(0, split)] = line.Substring(split + 1);
                }
            }
        }

        internal static string Get(string key)
        {
            // A missing key throws KeyNotFoundException instead of returning a default.
            return Values[key];
        }
    }

    internal sealed class TopologyOptions
    {
        /// <summary>
        /// Climb and Peek start on and the other switches off; Read keeps Sensitivity within 1 to
        /// 3.
        /// </summary>
        internal bool Enabled, Climb = true, Peek = true, PeekMaximized, CrossScreen;
        internal int Sensitivity = 2;
        internal string Exclude = string.Empty;
        internal bool WantsMaximizedPeek(ForegroundSample window)
        {
            // Peek replaces maximize quiet only for a window that is maximized, not full-screen
            // and not matched by Exclude, so a window that is both maximized and full-screen stays
            // quiet.
            return Enabled && PeekMaximized && window != null && window.Maximized && !window.Fullscreen && !SceneEngine.Matches(Exclude, window);
        }

        internal void Read(string key, string value)
        {
            bool flag;
            int number;
            // Boolean keys change only when the value parses; unparsable values and unknown keys
            // keep their current values.
            if (bool.TryParse(value, out flag))
            {
                switch (key)
                {
                    case "topology.enabled": Enabled = flag; break;
                    case "topology.climb": Climb = flag; break;
                    case "topology.peek": Peek = flag; break;
                    case "topology.peekMaximized": PeekMaximized = flag; break;
                    case "topology.crossScreen": CrossScreen = flag; break;
                }
            }
            // A sensitivity outside 1 to 3, such as 0 or 4, is ignored and the old value stays.
            if (key == "topology.sensitivity" && int.TryParse(value, out number) && number >= 1 && number <= 3) Sensitivity = number;
            if (key == "topology.exclude") Exclude = SceneOptions.Normalize(value);
        }
        internal void Write(List<string> lines)
        {
            // bool.ToString writes True or False, which bool.TryParse in Read accepts, so Write
            // and Read round trip.
            lines.AddRange(new[] { "topology.enabled=" + Enabled, "topology.climb=" + Climb, "topology.peek=" + Peek,
                "topology.peekMaximized=" + PeekMaximized, "topology.crossScreen=" + CrossScreen,
                "topology.sensitivity=" + Sensitivity, "topology.exclude=" + Exclude });
        }
    }

    internal sealed class DesktopScreen
    {
        /// <summary>
        /// Bounds is the whole monitor and Work its working area, both in screen pixels.
        /// </summary>
        internal readonly Rect Bounds, Work;
        internal DesktopScreen(Rect bounds, Rect work) { Bounds = bounds; Work = work; }
    }

    internal sealed class DesktopWindow
    {
        internal readonly IntPtr Handle;
        internal readonly uint Pid;
        internal readonly Rect Frame;
        /// <summary>
        /// Rank is the window's position in the z-order walk, counting skipped handles as well, so
        /// a lower rank is nearer the top.
        /// </summary>
        internal readonly int Rank;
        internal readonly bool Topmost, Excluded;
        internal readonly ForegroundSample Facts;

        internal DesktopWindow(IntPtr handle, uint pid, Rect frame, int rank, bool topmost, bool excluded, ForegroundSample facts)
        {
            Handle = handle; Pid = pid; Frame = frame; Rank = rank; Topmost = topmost; Excluded = excluded; Facts = facts;
        }
    }

    internal sealed class TopologySnapshot
    {
        internal readonly IList<DesktopScreen> Screens;
        internal readonly IList<DesktopWindow> Windows;
        internal readonly IntPtr Foreground;
        /// <summary>
        /// False when the walk was cut short, in which case Windows is empty.
        /// </summary>
        internal readonly bool HasWindows;
        internal TopologySnapshot(IList<DesktopScreen> screens, IList<DesktopWindow> windows, IntPtr foreground, bool hasWindows)
        {
            Screens = screens; Windows = windows; Foreground = foreground; HasWindows = hasWindows;
        }
        internal DesktopWindow Find(IntPtr hwnd)
        {
            // A linear search that returns null when the handle was not captured.
            foreach (DesktopWindow window in Windows) if (window.Handle == hwnd) return window;
            return null;
        }
    }

    internal sealed class WindowTopology
    {
        /// <summary>
        /// Caps on the handles visited and the windows kept; reaching either one abandons the whole
        /// list.
        /// </summary>
        private const int MaxHandles = 512, MaxVisible = 96;
        private readonly uint ownPid;
        [DllImport("user32.dll")]
        private static extern IntPtr GetTopWindow(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hwnd, uint command);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out int value, int size);

        internal WindowTopology()
        {
            // The own pid lets Capture skip the pet's own windows.
            using (var process = System.Diagnostics.Process.GetCurrentProcess()) ownPid = (uint)process.Id;
        }

        internal TopologySnapshot Capture(TopologyOptions settings)
        {
            var screens = new List<DesktopScreen>();
            foreach (System.Windows.Forms.Screen monitor in System.Windows.Forms.Screen.AllScreens)
            {
                Rectangle bounds = monitor.Bounds, work = monitor.WorkingArea;
                // Monitors with an empty working area are left out, so windows lying only on them
                // are dropped as off-screen.
                if (work.Width <= 0 || work.Height <= 0) continue;
                screens.Add(new DesktopScreen(new Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height),
                    new Rect(work.X, work.Y, work.Width, work.Height)));
            }
            var windows = new List<DesktopWindow>();
            IntPtr foreground = SceneMonitor.GetForegroundWindow();
            var seen = new HashSet<IntPtr>();
            var names = new Dictionary<uint, string>();
            IntPtr current = GetTopWindow(IntPtr.Zero);
            // A walk that finds no first window counts as incomplete.
            bool complete = current != IntPtr.Zero;
            int index = 0;
            while (current != IntPtr.Zero)
            {
                // A repeated handle also ends the walk, so a z-order that changes during the walk
                // cannot loop forever.
                if (index >= MaxHandles || !seen.Add(current) || windows.Count >= MaxVisible) { complete = false; break; }
                uint pid;
                int exStyle;
                SceneMonitor.Rect raw;
                if (SceneMonitor.IsWindowVisible(current) && !SceneMonitor.IsIconic(current) && SceneMonitor.GetWindowThreadProcessId(current, out pid) != 0
                    && pid != ownPid && !IsCloaked(current))
                {
                    exStyle = GetWindowLong(current, -20);
                    // Windows with extended-style bit 0x80 set are skipped, except for the
                    // foreground window.
                    if ((exStyle & 0x80) == 0 || current == foreground)
                    {
                        if (!SceneMonitor.IsShellWindow(current) && SceneMonitor.GetWindowRect(current, out raw) && raw.Right > raw.Left && raw.Bottom > raw.Top)
                        {
                            var frame = new Rect(raw.Left, raw.Top, raw.Right - raw.Left, raw.Bottom - raw.Top);
                            bool onScreen = false;
                            // Only windows that overlap at least one kept monitor's full bounds
                            // are recorded.
                            foreach (DesktopScreen monitor in screens) if (frame.IntersectsWith(monitor.Bounds)) { onScreen = true; break; }
                            if (onScreen)
                            {
                                string name;
                                // Process names are looked up only for the foreground window or
                                // when exclusions need matching, and are cached per pid; other
                                // windows get an empty name.
                                if (current != foreground && string.IsNullOrWhiteSpace(settings.Exclude)) name = string.Empty;
                                else if (!names.TryGetValue(pid, out name)) names.Add(pid, name = SceneMonitor.ProcessName(pid));
                                ForegroundSample facts = SceneMonitor.Describe(current, name, true, true, raw);
                                bool excluded = SceneEngine.Matches(settings.Exclude, facts);
                                // Topmost is taken from extended-style bit 0x8.
                                windows.Add(new DesktopWindow(current, pid, frame, index, (exStyle & 0x8) != 0, excluded, facts));
                            }
                        }
                    }
                }
                current = GetWindow(current, 2); index++;
            }
            // A partial list is discarded instead of returned, so callers never place the pet
            // against a half-known layout.
            if (!complete) windows.Clear();
            return new TopologySnapshot(screens, windows, foreground, complete);
        }
        internal static bool IsSameWindow(IntPtr hwnd, uint pid)
        {
            uint current;
            // Guards against handle reuse: the handle must still resolve to a thread and belong to
            // the same process.
            return SceneMonitor.GetWindowThreadProcessId(hwnd, out current) != 0 && pid == current;
        }
        internal static bool IsGone(DesktopWindow window)
        {
            // Minimized or hidden windows count as gone as well.
            return !IsSameWindow(window.Handle, window.Pid) || SceneMonitor.IsIconic(window.Handle) || !SceneMonitor.IsWindowVisible(window.Handle);
        }
        internal static bool TryFrame(IntPtr hwnd, out Rect frame)
        {
            SceneMonitor.Rect raw;
            if (SceneMonitor.GetWindowRect(hwnd, out raw) && raw.Right > raw.Left && raw.Bottom > raw.Top)
            {
                frame = new Rect(raw.Left, raw.Top, raw.Right - raw.Left, raw.Bottom - raw.Top);
                return true;
            }
            // Returns Rect.Empty with false when the window has no frame of positive size.
            frame = Rect.Empty;
            return false;
        }

        private static bool IsCloaked(IntPtr hwnd)
        {
            try
            {
                int cloaked;
                // A nonzero value for attribute 14 counts as cloaked; a failed call counts as not
                // cloaked, and a missing DLL or entry point also falls back to false.
                return DwmGetWindowAttribute(hwnd, 14, out cloaked, 4) == 0 && cloaked != 0;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }
    }

    internal sealed class Placement
    {
        internal readonly System.Windows.Point Position;
        internal readonly TopologyPose Pose;
        /// <summary>
        /// For a peek, the part of the pet that lies outside the target window.
        /// </summary>
        internal readonly Rect? VisibleSlice;
        /// <summary>
        /// As Follow reads it, a negative side puts the pet at the target's left edge and any other
        /// value at the right.
        /// </summary>
        internal readonly int Side;
        internal readonly DesktopWindow Target;
        internal Placement(System.Windows.Point position, TopologyPose pose = TopologyPose.None, int side = 0, Rect? visibleSlice = null, DesktopWindow target = null)
        {
            Position = position; Pose = pose; Side = side; VisibleSlice = visibleSlice; Target = target;
        }
    }

    internal sealed class WindowAttachment
    {
        private readonly Placement anchored;
        private readonly Vector offset;
        private readonly IList<DesktopScreen> screens;
        private readonly DesktopScreen origin;

        internal DesktopWindow Target { get { return anchored.Target; } }
        internal bool Maximized { get { return Target.Facts.Maximized; } }

        internal WindowAttachment(Placement anchored, Rect art, IList<DesktopScreen> screens)
        {
            this.anchored = anchored; this.screens = screens;
            // The offset from the target's top-left corner at anchor time lets Follow move the pet
            // together with the window.
            offset = anchored.Position - anchored.Target.Frame.Location;
            // origin is the monitor nearest the pet when it was anchored; without cross-screen
            // movement, Follow keeps the pet on it.
            origin = PetPlacement.NearestScreen(screens, new Rect(anchored.Position, art.Size));
        }

        internal bool CoversScreen(Rect frame)
        {
            foreach (DesktopScreen monitor in screens)
            {
                Rect bounds = monitor.Bounds;
                // A 2-pixel tolerance applies on each edge, so a frame one pixel short of a 1920
                // by 1080 monitor still covers it.
                if (frame.Left <= bounds.Left + 2 && frame.Top <= bounds.Top + 2 && frame.Right >= bounds.Right - 2 && frame.Bottom >= bounds.Bottom - 2) return true;
            }
            return false;
        }

        internal Placement Follow(Rect frame, System.Windows.Size size, bool cross)
        {
            System.Windows.Point position = frame.Location + offset;
            Rect? slice = null;
            if (anchored.Pose == TopologyPose.Perch)
            {
                // Perch sets y 3 pixels above the frame top and slides x within the frame: for a
                // frame from 100 to 500 and a 120-wide pet, x is clamped to 100..380. A frame
                // narrower than the pet ends the perch.
                if (frame.Width < size.Width) return null;
                position.X = Math.Max(frame.Left, Math.Min(frame.Right - size.Width, position.X));
                position.Y = frame.Top - size.Height - 3;
            }
            else if (anchored.Pose == TopologyPose.Peek || anchored.Pose == TopologyPose.Sit)
            {
                bool peek = anchored.Pose == TopologyPose.Peek;
                if (peek && frame.Height < size.Height + 7) return null;
                // y stays at least 4 pixels below the top and 3 (peek) or 4 (sit) pixels above the
                // bottom; a peek also needs the frame to be at least 7 pixels taller than the pet.
                position.Y = Math.Max(frame.Top + 4, Math.Min(frame.Bottom - size.Height - (peek ? 3 : 4), position.Y));
                // fold is how far the pet overlaps the window: for a 100-wide pet on a 1000-wide
                // frame it is min(43, 450) = 43, so on the left side with frame.Left at 200, x
                // becomes 143 and the slice runs from 143 for 57 pixels. Sitting uses -3, which
                // leaves a 3-pixel gap outside the edge.
                double fold = peek ? Math.Min(size.Width * .43, frame.Width * .45) : -3;
                position.X = anchored.Side < 0 ? frame.Left - size.Width + fold : frame.Right - fold;
                if (peek) slice = new Rect(anchored.Side < 0 ? position.X : frame.Right, position.Y, size.Width - fold, size.Height);
            }
            else return anchored;
            // Returns null when the moved pet would leave its allowed screens, which are all
            // screens when cross is on and only origin otherwise.
            if (!PetPlacement.Within(new Rect(position, size), cross ? screens : new[] { origin })) return null;
            return new Placement(position, anchored.Pose, anchored.Side, slice, Target);
        }
    }
}
