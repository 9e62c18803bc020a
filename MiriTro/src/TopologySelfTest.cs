/*
 * Exercises the pet's window-aware placement against hand-built screen and window maps, then
 * against real WPF windows, and stops with an InvalidOperationException at the first expectation
 * that fails. Small factories build DesktopScreen, DesktopWindow and TopologySnapshot values,
 * which Run feeds to PetPlacement, either one Step at a time or through Advance until the pose
 * stops being Walk. Run then checks WindowAttachment following, round-trips Config, drives a shown
 * Pet and a CompanionLoop through LiveAttachment, and finally captures the real desktop. It writes
 * settings.txt, settings.png and native-capture.txt into the given folder. ResourceText separately
 * loads key=value pairs from an embedded resource before its first use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;

namespace MiriTro
{
    internal static class TopologySelfTest
    {
        /// <summary>
        /// Each failed expectation throws with its message prefixed by "Topology: ", so a run ends
        /// at the first broken behaviour and names it.
        /// </summary>
        private static void Check(bool pass, string message)
        {
            if (!pass) throw new InvalidOperationException("Topology: " + message);
        }

        /// <summary>
        /// The handle number is also cast to the process id. Rank is the Z-order position, and the
        /// fifth constructor argument is always false here. The sample's first two arguments are
        /// the same for every window built this way, which is why the exclusion list saved later is
        /// expected to match peek.Facts.
        /// </summary>
        private static DesktopWindow Win(int handle, Rect frame, int rank = 0, bool excluded = false,
            bool max = false, bool full = false)
        {
            return new DesktopWindow(new IntPtr(handle), (uint)handle, frame, rank, false, excluded,
                new ForegroundSample("notepad", "test", full, max));
        }

        /// <summary>
        /// Bounds and work area are the same rectangle, so no taskbar strip is reserved and corner
        /// positions are measured against the full screen.
        /// </summary>
        private static DesktopScreen Screen(double x, double y, double w, double h)
        {
            var r = new Rect(x, y, w, h);
            return new DesktopScreen(r, r);
        }

        /// <summary>
        /// With no foreground the handle is IntPtr.Zero. Passing reliable as false models a capture
        /// that failed, which the capture-failure checks use.
        /// </summary>
        private static TopologySnapshot Map(DesktopScreen[] screens, DesktopWindow[] windows,
            DesktopWindow foreground = null, bool reliable = true)
        {
            return new TopologySnapshot(screens, windows,
                foreground == null ? IntPtr.Zero : foreground.Handle, reliable);
        }

        /// <summary>
        /// Rect is a struct, so art is a local copy: each step's position is written back into it
        /// without moving the caller's rectangle.
        /// </summary>
        private static Placement Advance(PetPlacement engine, TopologySnapshot map, Rect art,
            TopologyOptions opts)
        {
            Placement last = null;
            // A route that is still in the Walk pose after 14 steps counts as not settling and
            // fails the run.
            for (int i = 0; i < 14; i++)
            {
                last = engine.Step(map, art, opts, false);
                art.Location = last.Position;
                if (last.Pose != TopologyPose.Walk) return last;
            }
            throw new InvalidOperationException("Topology: route did not settle");
        }

        /// <summary>
        /// One PetPlacement instance is reused across many checks and keeps state between steps, so
        /// the order of checks and the Reset calls matter. Some checks call Advance first only to
        /// put the engine back into an engaged state before testing how it reacts next.
        /// </summary>
        internal static void Run(string dir, Startup startup)
        {
            Directory.CreateDirectory(dir);
            var options = new TopologyOptions { Enabled = true, Sensitivity = 3 };
            var engine = new PetPlacement();
            var screens = new[] { Screen(0, 0, 800, 600) };
            var peek = Win(1, new Rect(400, 160, 220, 290));
            var snap = Map(screens, new[] { peek }, peek);
            // The 70x90 art spans x 285–355, which leaves a 45 px gap before peek's left edge at
            // 400.
            var safeArt = new Rect(285, 210, 70, 90);
            // A default-constructed TopologyOptions is expected to return the unchanged location.
            Check(engine.Step(snap, safeArt, new TopologyOptions(), false).Position == safeArt.Location,
                "off leaves the pet alone");
            Placement edge = Advance(engine, snap, safeArt, options);
            // The art must overlap the window's left edge at 400 while its visible slice ends
            // exactly at 400, so only the part left of the window is drawn.
            Check(edge.Pose == TopologyPose.Peek && edge.VisibleSlice.HasValue &&
                edge.Position.X + safeArt.Width > peek.Frame.X &&
                edge.VisibleSlice.Value.Right == peek.Frame.X, "peek clips at the edge");

            // Starting at x 400, the art is 10 px right of underneath's right edge at 390 and 190
            // px from foreground's left edge at 590. A single step must still choose the
            // foreground window, even though the other window is nearer.
            var underneath = Win(21, new Rect(300, 345, 90, 185), 3);
            var foreground = Win(22, new Rect(590, 410, 180, 180));
            var directOptions = new TopologyOptions { Enabled = true, Sensitivity = 3, Climb = true, Peek = false };
            var directEngine = new PetPlacement();
            Placement direct = directEngine.Step(Map(screens, new[] { foreground, underneath }, foreground),
                new Rect(400, 350, 70, 90), directOptions, false);
            Check(direct.Target == foreground && direct.Pose != TopologyPose.Walk &&
                direct.Position != new Point(400, 350),
                "one placement step snaps directly to a reachable foreground window instead of a nearer background window");
            // The same engine first attaches to underneath while it is foreground. When the
            // foreground changes, the very next Step must move to the new window instead of
            // keeping the tracked one.
            var tracked = new PetPlacement();
            Placement first = tracked.Step(Map(screens, new[] { underneath, foreground }, underneath),
                new Rect(400, 350, 70, 90), directOptions, false);
            Placement switched = tracked.Step(Map(screens, new[] { foreground, underneath }, foreground),
                new Rect(first.Position.X, first.Position.Y, 70, 90), directOptions, false);
            Check(first.Target == underneath && switched.Target == foreground &&
                switched.Pose != TopologyPose.Walk,
                "an already-tracked attachment yields immediately to a reachable new foreground window");

            // The fullscreen flag is the sample's third argument, and the frame covers the whole
            // screen.
            var fullscreen = Win(23, screens[0].Bounds, 0, false, false, true);
            var immediate = new PetPlacement();
            var fullscreenDirect = immediate.Step(Map(screens, new[] { fullscreen }, fullscreen),
                new Rect(320, 250, 70, 90), directOptions, false);
            Check(fullscreenDirect.Target == fullscreen && fullscreenDirect.Pose == TopologyPose.Corner &&
                fullscreenDirect.Position != new Point(320, 250),
                "foreground fullscreen window snaps directly to its nearest safe work-area corner");

            // The fullscreen window has rank 5, below the rank-0 foreground window, so it must not
            // block attaching to the window in front.
            var lowerFullscreen = Win(24, screens[0].Bounds, 5, false, false, true);
            var protectedDock = new PetPlacement();
            var protectedDirect = protectedDock.Step(Map(screens, new[] { foreground, lowerFullscreen }, foreground),
                new Rect(400, 350, 70, 90), directOptions, false);
            Check(protectedDirect.Target == foreground && protectedDirect.Pose != TopologyPose.Walk,
                "a reachable foreground window remains attachable when a fullscreen window is behind it");
            // With both Climb and Peek off, even a foreground fullscreen window must produce no
            // pose.
            var climbOff = new TopologyOptions { Enabled = true, Sensitivity = 3, Climb = false, Peek = false };
            Check(new PetPlacement().Step(Map(screens, new[] { fullscreen }, fullscreen),
                new Rect(320, 250, 70, 90), climbOff, false).Pose == TopologyPose.None,
                "fullscreen docking respects disabled window interactions");
            // Same handle as peek, with the left edge moved from 400 to 407, the top from 160 to
            // 168, and a new size. Following must keep the slice on the new edge and shift Y by
            // the same 8 px.
            var moved = Win(1, new Rect(407, 168, 230, 280));
            var followed = new WindowAttachment(edge, safeArt, screens);
            Placement movedFollow = followed.Follow(moved.Frame, safeArt.Size, false);
            Check(movedFollow.Pose == TopologyPose.Peek &&
                movedFollow.VisibleSlice.Value.Right == 407 &&
                movedFollow.Position.Y == edge.Position.Y + 8, "follow moving/resizing window");
            // The left edge moves from 400 to 670 (+270) and the top from 160 to 280 (+120), so
            // the position must move by exactly that vector even though the size changed.
            var largeMove = followed.Follow(new Rect(670, 280, 130, 250), safeArt.Size, false);
            Check(largeMove.Position == edge.Position + new Vector(270, 120) &&
                largeMove.VisibleSlice.Value.Right == 670,
                "keeps exact attachment across a large diagonal move");
            // The slice would have to end at x 5, which puts the pet past the work area's left
            // side at 0, so Follow is expected to return null.
            Check(followed.Follow(new Rect(5, 160, 240, 290), safeArt.Size, false) == null,
                "does not follow an edge outside the work area");
            // An empty but reliable map means no window exists, so no target may be chosen.
            var empty = Map(screens, new DesktopWindow[0]);
            Check(engine.Step(empty, safeArt, options, false).Target == null, "no spurious dock when an app is absent");
            Advance(engine, snap, safeArt, options);
            // An unreliable empty capture must not be treated as the window closing. It must give
            // the None pose rather than a dock.
            Check(engine.Step(Map(screens, new DesktopWindow[0], null, false), safeArt, options, false).Pose == TopologyPose.None,
                "capture failure is not closing");
            Advance(engine, snap, safeArt, options);
            // The last argument set to true asks for a pause, and any pending motion from the
            // Advance just before must be dropped.
            Check(engine.Step(empty, safeArt, options, true).Pose == TopologyPose.None,
                "quiet or manual pause discards pending motion");

            // With ordinary peek off, the same map must settle beside the window instead.
            options.Peek = false;
            Check(Advance(engine, snap, safeArt, options).Pose == TopologyPose.Sit, "sit on a clear side");
            engine.Reset();
            // The art spans y 48–138, above the window's top at 160, so it settles on top of the
            // window.
            Check(Advance(engine, snap, new Rect(445, 48, 70, 90), options).Pose == TopologyPose.Perch,
                "perch over a title bar");
            // An excluded window covering x 0–399 and listed before peek must be ignored as a
            // target, so the pet still perches on peek.
            var higherExcluded = Win(2, new Rect(0, 0, 399, 600), 0, true);
            engine.Reset();
            Check(Advance(engine, Map(screens, new[] { higherExcluded, peek }, peek), new Rect(440, 49, 70, 90), options).Pose ==
                TopologyPose.Perch, "higher excluded window does not attract the pet");
            // Same frame as peek, but excluded and with no foreground handle, so nothing may
            // engage.
            var excludedOnly = Win(3, peek.Frame, 0, true);
            Check(Advance(engine, Map(screens, new[] { excludedOnly }), safeArt, options).Pose ==
                TopologyPose.None, "excluded target never triggers interaction");
            engine.Reset();
            // An excluded strip at x 354–399 stands between the art (x 270–340) and peek at 400.
            // The step must give no pose and leave X unchanged, rather than passing through the
            // strip.
            var slot = Win(4, new Rect(354, 0, 45, 600), 0, true);
            var wallSnap = Map(screens, new[] { slot, peek }, peek);
            var start = new Rect(270, 280, 70, 90);
            Placement replan = engine.Step(wallSnap, start, options, false);
            Check(replan.Pose == TopologyPose.None && replan.Position.X == start.X,
                "no tunneling through a Z-order blocker");
            // Climb is now off as well as Peek, so both interaction modes are disabled.
            options.Climb = false;
            engine.Reset();
            Check(Advance(engine, snap, safeArt, options).Pose == TopologyPose.None,
                "both interaction modes off");
            // The art at x 385–455 overlaps peek's left edge. Without a reset it must end fully
            // left of 400.
            var move = Advance(engine, snap, new Rect(385, 260, 70, 90), options);
            Check(move.Position.X + 70 < peek.Frame.Left, "a moved window pushes the pet into clear space");

            // Worked corner: 800 − 70 − 7 = 723 and 600 − 90 − 7 = 503, so the art sits 7 px
            // inside the bottom-right corner of the 800x600 work area.
            var maximized = Win(1, screens[0].Work, 0, false, true);
            Placement corner = Advance(engine, Map(screens, new[] { maximized }, maximized),
                new Rect(670, 446, 70, 90), options);
            Check(corner.Pose == TopologyPose.Corner && corner.Position == new Point(723, 503),
                "maximize puts the pet by the nearest work-area corner");
            // Only PeekMaximized is turned on, while Peek stays false, so the maximized peek must
            // not depend on the ordinary peek.
            options.PeekMaximized = true;
            engine.Reset();
            Placement rightPeek = Advance(engine, Map(screens, new[] { maximized }, maximized),
                new Rect(670, 446, 70, 90), options);
            // X 727 puts the art's right side at 797. On the left side, X is 3.
            Check(rightPeek.Pose == TopologyPose.MaximizedPeek && rightPeek.Side == 1 &&
                rightPeek.Position.X == 727 && !options.Peek,
                "maximized right-side peek works independently of ordinary peek");
            engine.Reset();
            Placement leftPeek = Advance(engine, Map(screens, new[] { maximized }, maximized),
                new Rect(21, 446, 70, 90), options);
            Check(leftPeek.Pose == TopologyPose.MaximizedPeek && leftPeek.Side == -1 &&
                leftPeek.Position.X == 3, "can also peek from the left edge");
            // An excluded strip covering x 710–800 sits over the right edge, so a right-side
            // maximized peek is not allowed there, though the left side still is.
            var edgeBlocker = Win(6, new Rect(710, 0, 90, 600), 0, true);
            Placement blocked = Advance(new PetPlacement(), Map(screens, new[] { edgeBlocker, maximized }, maximized),
                new Rect(630, 446, 70, 90), options);
            Check(blocked.Pose != TopologyPose.MaximizedPeek || blocked.Side == -1,
                "another window blocks the maximized edge");
            // The maximized window is not foreground here, so it must not trigger a maximized
            // peek.
            Check(Advance(new PetPlacement(), Map(screens, new[] { maximized }), new Rect(21, 446, 70, 90), options).Pose !=
                TopologyPose.MaximizedPeek, "background maximize does not activate peek");
            // A fresh options object with Climb on is used, and the engine is not reset. A
            // foreground fullscreen window must still dock at a corner.
            var fullscreenApp = Win(1, screens[0].Bounds, 0, false, false, true);
            Check(Advance(engine, Map(screens, new[] { fullscreenApp }, fullscreenApp), safeArt,
                new TopologyOptions { Enabled = true, Sensitivity = 3, Climb = true }).Pose == TopologyPose.Corner,
                "fullscreen transition docks at a safe corner in one step");
            // The art's right side starts at 840, past the 800 edge. With only screens known, the
            // step must pull X back below 740.
            Check(engine.Step(Map(screens, new DesktopWindow[0], null, false), new Rect(770, 220, 70, 90),
                options, false).Position.X < 740, "screen-only fallback clamps to the work area");

            // Two screens touch at x 0: one spans −800 to 0 and the other 0 to 800. The art starts
            // on the left screen, and the window is on the right one.
            options.Climb = true;
            options.CrossScreen = false;
            engine.Reset();
            var leftArt = new Rect(-95, 510, 70, 90);
            var lowWindow = Win(3, new Rect(2, 435, 200, 110));
            TopologySnapshot stay = Map(new[] { Screen(-800, 0, 800, 600), Screen(0, 0, 800, 600) },
                new[] { lowWindow }, lowWindow);
            Check(Advance(engine, stay, leftArt, options).Position.X < 0,
                "cross-screen disabled preserves the current monitor");
            // Starting at x −80, the art must cross onto the right screen and perch with X equal
            // to the window's left edge at 35.
            var across = Win(3, new Rect(35, 420, 230, 180));
            TopologySnapshot adjacent = Map(new[] { Screen(-800, 0, 800, 600), Screen(0, 0, 800, 600) },
                new[] { across }, across);
            var crossArt = new Rect(-80, 325, 70, 90);
            options.CrossScreen = true;
            engine.Reset();
            Placement crossed = Advance(engine, adjacent, crossArt, options);
            Check(crossed.Pose == TopologyPose.Perch && crossed.Position.X == 35,
                "may walk across adjacent work areas with negative coordinates");
            // The right screen now starts at 12, which leaves a 12 px gap between the screens, so
            // the art must stay on the negative side.
            TopologySnapshot gapped = Map(new[] { Screen(-800, 0, 800, 600), Screen(12, 0, 800, 600) },
                new[] { across }, across);
            engine.Reset();
            Check(Advance(engine, gapped, crossArt, options).Position.X < 0, "never crosses a gap between displays");

            // A new Config at this path must report topology and maximized peek as off.
            string settingsPath = Path.Combine(dir, "settings.txt");
            var config = new Config(settingsPath);
            Check(!config.Topology.Enabled && !config.Topology.PeekMaximized,
                "topology and maximized peek default off");
            config.Topology = options;
            // The exclusion text holds one exe: entry and one title: entry, separated by CRLF.
            config.Topology.Exclude = SceneOptions.Normalize("exe:notepad.exe\r\ntitle:Confidential");
            // Two saves in a row must both succeed.
            Check(config.TrySave() && config.TrySave(), "config save");
            var loaded = new Config(settingsPath);
            // Reloading from the file must bring back every flag set above, and the saved
            // exclusion must match the facts Win gives every test window.
            Check(loaded.Topology.Enabled && loaded.Topology.Climb && !loaded.Topology.Peek &&
                loaded.Topology.PeekMaximized && loaded.Topology.CrossScreen && loaded.Topology.Sensitivity == 3 &&
                SceneEngine.Matches(loaded.Topology.Exclude, peek.Facts), "config and exclusion round trip");

            // The Pet content is expected to be a Viewbox over a Canvas holding exactly one child
            // Canvas named PortraitLayer. Single throws if there is none or more than one.
            var pet = new Pet(loaded, startup, false);
            pet.Show();
            Canvas portrait = ((Canvas)((Viewbox)pet.Content).Child).Children.OfType<Canvas>()
                .Single(canvas => canvas.Name == "PortraitLayer");
            // A maximized-peek placement at the current spot must clip the portrait, and switching
            // to the Meeting scene must remove that clip.
            pet.ApplyTopology(new Placement(pet.TopologyBounds.Location, TopologyPose.MaximizedPeek, 1, null, null), false);
            Check(portrait.Clip != null, "maximized peek clips the portrait");
            pet.SetScene(SceneKind.Meeting, loaded.Scene, false);
            Check(portrait.Clip == null, "real DND restores the portrait");
            // The scene is cleared and the pet sent home, so the live tests start from a known
            // position.
            pet.SetScene(SceneKind.None, loaded.Scene, false);
            pet.Home();
            // Real WPF windows are created from here on, so this must run on an STA thread with a
            // dispatcher.
            LiveAttachment(pet, loaded);
            var topologySettings = new TopologySettings(pet, loaded);
            // The settings window content is rendered at 394x560 into settings.png.
            SelfTest.Snap((FrameworkElement)topologySettings.Content, 394, 560, Path.Combine(dir, "settings.png"));
            topologySettings.Close();
            pet.Close();

            // Live windows must come back with strictly increasing ranks and non-empty frames. The
            // counts are written to native-capture.txt.
            TopologySnapshot live = new WindowTopology().Capture(options);
            Check(live.Screens.Count > 0, "live Windows work areas available");
            int lastRank = -1;
            foreach (DesktopWindow item in live.Windows)
            {
                Check(item.Rank > lastRank && item.Frame.Width > 0 && item.Frame.Height > 0,
                    "live Windows rectangles follow Z order");
                lastRank = item.Rank;
            }
            File.WriteAllText(Path.Combine(dir, "native-capture.txt"), "Screens=" + live.Screens.Count +
                "; visible external windows=" + live.Windows.Count + "; complete=" + live.HasWindows);
        }

        /// <summary>
        /// The synchronous Invoke at Background priority first runs every queued dispatcher item of
        /// higher priority, such as window events and layout. After that the condition is tested,
        /// then the loop sleeps 5 ms. The condition is always tested at least once, and it fails
        /// once about 1200 ms have passed.
        /// </summary>
        private static void PumpUntil(Func<bool> condition, string message)
        {
            var stopwatch = Stopwatch.StartNew();
            do
            {
                Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
                if (condition()) return;
                Thread.Sleep(5);
            }
            while (stopwatch.ElapsedMilliseconds < 1200);
            Check(false, message);
        }

        /// <summary>
        /// Only the primary screen's working area is used as the map. The home point is recorded
        /// before any attachment so the return-home conditions can compare against it. The finally
        /// block disposes the loop and closes every test window whichever check throws.
        /// </summary>
        private static void LiveAttachment(Pet pet, Config config)
        {
            System.Drawing.Rectangle area = Forms.Screen.PrimaryScreen.WorkingArea;
            var screens = new[] { new DesktopScreen(new Rect(area.X, area.Y, area.Width, area.Height),
                new Rect(area.X, area.Y, area.Width, area.Height)) };
            Point home = pet.TopologyBounds.Location;
            var window = new Window { Width = 240, Height = 220, Left = 235, Top = 175,
                ShowActivated = false, ShowInTaskbar = false };
            CompanionLoop control = new CompanionLoop(pet, config);
            Window backgroundWindow = null, foregroundWindow = null;
            try
            {
                window.Show();
                IntPtr hwnd = new WindowInteropHelper(window).Handle;
                uint pid;
                SceneMonitor.GetWindowThreadProcessId(hwnd, out pid);
                Check(WindowTopology.TryFrame(hwnd, out Rect frame), "live test window has a frame");
                DesktopWindow current = new DesktopWindow(hwnd, pid, frame, 0, false, false,
                    new ForegroundSample("test", "test", false, false));
                TopologySnapshot map = Map(screens, new[] { current }, current);
                // The sit point is 3 px right of the window's right edge and 15 px below its top.
                // It is recomputed after the move from the new native frame.
                Point expected = new Point(frame.Right + 3, frame.Top + 15);
                var placement = new Placement(expected, TopologyPose.Sit, 1, null, current);
                Check(control.AttachWindow(placement, map), "bind live test window");
                pet.ApplyTopology(placement, true);
                // Both axes change at once, so following only X or only Y would miss the 1 px
                // tolerance.
                window.Left += 55;
                window.Top += 30;
                Check(WindowTopology.TryFrame(hwnd, out frame), "moved window has a frame");
                expected = new Point(frame.Right + 3, frame.Top + 15);
                PumpUntil(() => (pet.TopologyBounds.Location - expected).Length < 1.0,
                    "native move event follows both axes without a pulse");

                // After minimizing, either the pet is back home or the loop holds a different
                // window handle.
                window.WindowState = WindowState.Minimized;
                PumpUntil(() => (pet.TopologyBounds.Location - home).Length < 1.0 ||
                    (control.AttachedTarget != null && control.AttachedTarget.Handle != hwnd),
                    "minimize immediately rebinds a reachable foreground window or returns home");
                window.WindowState = WindowState.Normal;
                Check(WindowTopology.TryFrame(hwnd, out frame), "restored window has a frame");
                current = new DesktopWindow(hwnd, pid, frame, 0, false, false, current.Facts);
                placement = new Placement(expected, TopologyPose.Sit, 1, null, current);
                Check(control.AttachWindow(placement, Map(screens, new[] { current }, current)),
                    "bind restored window");
                pet.ApplyTopology(placement, true);

                window.Close();
                PumpUntil(() => (pet.TopologyBounds.Location - home).Length < 1.0 ||
                    (control.AttachedTarget != null && control.AttachedTarget.Handle != hwnd),
                    "close immediately rebinds a reachable foreground window or returns home");
                // The first scenario's loop is disposed and the pet sent home, so the second
                // scenario starts with a fresh CompanionLoop.
                control.Dispose();
                pet.Home();

                control = new CompanionLoop(pet, config);
                backgroundWindow = new Window { Width = 220, Height = 190, Left = 240, Top = 175,
                    ShowActivated = false, ShowInTaskbar = false };
                backgroundWindow.Show();
                IntPtr backgroundHandle = new WindowInteropHelper(backgroundWindow).Handle;
                SceneMonitor.GetWindowThreadProcessId(backgroundHandle, out pid);
                Check(WindowTopology.TryFrame(backgroundHandle, out frame), "second live window has a frame");
                // The third sample argument is true, so this window is described as fullscreen and
                // attached with the Corner pose.
                var background = new DesktopWindow(backgroundHandle, pid, frame, 0, false, false,
                    new ForegroundSample("test", "previous", true, false));
                Rect art = pet.TopologyBounds;
                placement = new Placement(art.Location, TopologyPose.Corner, 1, null, background);
                Check(control.AttachWindow(placement, Map(screens, new[] { background }, background)),
                    "bind prior foreground window");
                pet.ApplyTopology(placement, true);

                foregroundWindow = new Window { Width = 130, Height = 110, Left = 510, Top = 190,
                    ShowActivated = false, ShowInTaskbar = false };
                foregroundWindow.Show();
                IntPtr foregroundHandle = new WindowInteropHelper(foregroundWindow).Handle;
                uint foregroundPid;
                SceneMonitor.GetWindowThreadProcessId(foregroundHandle, out foregroundPid);
                // The reported frame does not use the window's real position at 510,190. It is set
                // 60 px left of and 130 px above the pet's art, so it lies within reach.
                var foregroundArea = new Rect(art.X - 60, art.Y - 130, 140, 110);
                var foregroundFacts = new DesktopWindow(foregroundHandle, foregroundPid, foregroundArea, 0, false, false,
                    new ForegroundSample("test", "next", false, false));
                // Same handle as the background window, but reported as covering the full screen
                // at rank 5, behind the rank-0 foreground window.
                var fullBackground = new DesktopWindow(backgroundHandle, pid, screens[0].Bounds, 5, false, false,
                    new ForegroundSample("test", "previous", true, false));
                TopologySnapshot mixed = Map(screens, new[] { foregroundFacts, fullBackground }, foregroundFacts);
                // The candidate is only used to add the pose and position to the failure message.
                Placement candidate = new PetPlacement().Step(mixed, pet.TopologyBounds, config.Topology, false);
                Check(control.TrySwitchForeground(mixed) && control.AttachedTarget != null &&
                    control.AttachedTarget.Handle == foregroundHandle,
                    "a reachable foreground window immediately replaces a fullscreen attachment despite that " +
                    "window remaining behind it (candidate=" + candidate.Pose + " at " + candidate.Position +
                    ", start=" + art.Location + ")");
                // After the switch, closing the former window must leave the pet within 1 px of
                // where it arrived.
                Point arrived = pet.TopologyBounds.Location;
                backgroundWindow.Close();
                Check(control.AttachedTarget != null && control.AttachedTarget.Handle == foregroundHandle &&
                    (pet.TopologyBounds.Location - arrived).Length < 1.0,
                    "closing the former window does not send the pet home after switching");
                control.Dispose();
                foregroundWindow.Close();
            }
            finally
            {
                control.Dispose();
                window.Close();
                if (backgroundWindow != null) backgroundWindow.Close();
                if (foregroundWindow != null) foregroundWindow.Close();
            }
        }
    }

    /// <summary>
    /// The static constructor reads the embedded resource one line at a time and splits each line
    /// at its first '=', so values may contain '='. Lines with no '=' or starting with '=' are
    /// skipped, and a later duplicate key overwrites an earlier one. If the resource is missing,
    /// the stream is null and StreamReader throws, which surfaces as a TypeInitializationException
    /// on first use.
    /// </summary>
    internal static class ResourceText
    {
        private static readonly Dictionary<string, string> Values =
            new Dictionary<string, string>(StringComparer.Ordinal);

        static ResourceText()
        {
            using (var reader = new StreamReader(typeof(ResourceText).Assembly.GetManifestResourceStream("resource.zh-CN.txt")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int separator = line.IndexOf('=');
                    if (separator > 0) Values[line.Substring(0, separator)] = line.Substring(separator + 1);
                }
            }
        }

        /// <summary>
        /// There is no fallback: an unknown name throws KeyNotFoundException from the dictionary
        /// indexer.
        /// </summary>
        internal static string Get(string name)
        {
            return Values[name];
        }
    }
}
