/*
 * Exercises the scene rules end to end and throws at the first broken expectation, so the caller
 * sees one exception naming the failed rule. It first calls the static SceneEngine.Classify on
 * fixed foreground samples while flipping one switch at a time on a single shared scene options
 * object, so each check depends on the switches left by the checks before it. Then it drives
 * stateful SceneEngine and RhythmEngine instances through timed steps, saves and reloads the
 * settings file under root, and builds a real Pet window to check each scene's presentation before
 * rendering the scene settings window to an image.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace MiriTro
{
    internal static class SceneSelfTest
    {
        /// <summary>
        /// Stops the run at the first false check by throwing InvalidOperationException with the
        /// reason text; nothing here catches it, so later checks never run after a failure.
        /// </summary>
        private static void Expect(bool value, string reason)
        {
            if (!value)
            {
                throw new InvalidOperationException(reason);
            }
        }

        internal static void Run(string root, Startup startup)
        {
            // Creates root if it is missing; the settings file and the rendered image below are
            // both written into it.
            Directory.CreateDirectory(root);
            var settings = new Config(Path.Combine(root, "settings.txt")) { Volume = 0 };
            // options is the live Scene object of settings, so every switch changed below also
            // ends up in the file saved later.
            var options = settings.Scene;
            // The checks below read the two flags as full screen and maximized: the game and film
            // samples are full-screen, while the Weixin sample is only maximized and has an empty
            // title.
            var game = new ForegroundSample("CS2", "Counter Strike", true, false);
            var meeting = new ForegroundSample("browser", "Call | Google Meet", false, false);
            var full = new ForegroundSample("player", "A film", true, false);
            var editor = new ForegroundSample("editor", "Notes", false, false);
            var maximized = new ForegroundSample("Weixin", string.Empty, false, true);
            // With scene detection off, even a full-screen sample classifies as None.
            Expect(!options.Enabled && SceneEngine.Classify(options, full, null) == SceneKind.None, "scene defaults off");
            options.Enabled = true;
            Expect(SceneEngine.Classify(options, game, null) == SceneKind.Game &&
                SceneEngine.Classify(options, meeting, null) == SceneKind.Meeting &&
                SceneEngine.Classify(options, full, null) == SceneKind.Fullscreen &&
                SceneEngine.Classify(options, editor, null) == SceneKind.None, "game, meeting, fullscreen rules match distinct scenes");
            // Enabling scene detection alone leaves a maximized window at None; only the separate
            // Maximized switch set next turns it into Fullscreen.
            Expect(SceneEngine.Classify(options, maximized, null) == SceneKind.None, "the full screen switch alone still excludes maximized windows");
            options.Maximized = true;
            Expect(SceneEngine.Classify(options, maximized, null) == SceneKind.Fullscreen, "maximized Weixin uses the full screen presentation when opted in");
            // A topology that wants maximized peek drops the same maximized sample back to None,
            // but the next checks show that true full screen, meetings, games and the block list
            // all win over peek.
            TopologyOptions topology = new TopologyOptions { Enabled = true, PeekMaximized = true };
            Expect(SceneEngine.Classify(options, maximized, topology) == SceneKind.None, "maximized peek overrides only the maximize DND trigger");
            Expect(SceneEngine.Classify(options, new ForegroundSample("Other", "Fullscreen", true, true), topology) == SceneKind.Fullscreen, "real fullscreen remains quiet even when also maximized");
            Expect(SceneEngine.Classify(options, new ForegroundSample("browser", "Call | Google Meet", false, true), topology) == SceneKind.Meeting && SceneEngine.Classify(options, new ForegroundSample("CS2", "Game", false, true), topology) == SceneKind.Game, "meeting and game override maximized peek");
            options.Block = "exe:Weixin";
            Expect(SceneEngine.Classify(options, maximized, topology) == SceneKind.Focus, "blacklist still quiets a maximized window");
            options.Block = string.Empty;
            // An exclusion match makes the topology refuse maximized peek, so the maximize quiet
            // state comes back; the same happens when topology is disabled.
            topology.Exclude = "exe:Weixin";
            Expect(SceneEngine.Classify(options, maximized, topology) == SceneKind.Fullscreen, "topology exclusions do not override maximum DND");
            topology.Exclude = string.Empty;
            topology.Enabled = false;
            Expect(SceneEngine.Classify(options, maximized, topology) == SceneKind.Fullscreen, "topology disabled preserves maximum DND");
            topology.Enabled = true;
            // The two steps without topology confirm the maximize quiet state through the debounce
            // shown further down; the two steps with topology must then leave it, the second
            // returning None.
            var peekEngine = new SceneEngine();
            peekEngine.Step(options, maximized, TimeSpan.Zero, null);
            peekEngine.Step(options, maximized, TimeSpan.Zero, null);
            peekEngine.Step(options, maximized, TimeSpan.Zero, topology);
            Expect(peekEngine.Step(options, maximized, TimeSpan.Zero, topology) == SceneKind.None, "existing maximize DND clears when peek takes precedence");
            // Focus started afterwards takes effect on the very next step even though peek would
            // otherwise apply.
            peekEngine.StartFocus(TimeSpan.Zero, 25);
            Expect(peekEngine.Step(options, maximized, TimeSpan.Zero, topology) == SceneKind.Focus, "manual focus still wins over maximized peek");
            // With true full-screen detection off the film falls to None, while the maximized
            // sample still quiets because Maximized stays on.
            options.Fullscreen = false;
            Expect(SceneEngine.Classify(options, full, null) == SceneKind.None && SceneEngine.Classify(options, maximized, null) == SceneKind.Fullscreen, "maximized detection works independently of true full screen");
            options.Fullscreen = true;
            // The allow entry differs from the sample in case and carries an .exe suffix, yet the
            // check expects it to match and exempt the window.
            options.Allow = "exe:weixin.exe";
            Expect(SceneEngine.Classify(options, maximized, null) == SceneKind.None, "whitelist still exempts maximized windows");
            options.Allow = "exe:cs2.exe";
            // The allow entry beats full-screen quiet for the game, while a title block rule turns
            // the plain editor into Focus.
            options.Block = "title:Notes";
            Expect(SceneEngine.Classify(options, game, null) == SceneKind.None && SceneEngine.Classify(options, editor, null) == SceneKind.Focus, "allow list overrides fullscreen; block list enters quiet mode");
            // The chained assignment clears both lists before the geometry checks and before the
            // settings are saved.
            options.Allow = options.Block = string.Empty;
            // The arguments read as a window's left, top, right and bottom, then the monitor's, on
            // a monitor at negative x: a window starting one pixel further left, at -1921, still
            // covers it, but one ending at 1040 instead of 1080 does not.
            Expect(SceneMonitor.Covers(-1921, 0, 0, 1080, -1920, 0, 0, 1080) && !SceneMonitor.Covers(-1921, 0, 0, 1040, -1920, 0, 0, 1080), "full screen uses monitor bounds, not working area");
            // An 8-pixel overhang on every side of the 1040-high work area still fits, while a
            // half-width window ending at -960 or a window reaching 1080 does not.
            Expect(SceneMonitor.FitsWorkArea(-1928, -8, 8, 1040, -1920, 0, 0, 1040) &&
                !SceneMonitor.FitsWorkArea(-1920, 0, -960, 1040, -1920, 0, 0, 1040) &&
                !SceneMonitor.FitsWorkArea(-1920, 0, 0, 1080, -1920, 0, 0, 1040), "custom maximize allows frame insets without mistaking split view or true full screen for maximize");
            // The monitor is 800 by 600 and its work area is 40 pixels shorter.
            SceneMonitor.Rect maximizedBounds = new SceneMonitor.Rect { Left = 0, Top = 0, Right = 800, Bottom = 600 };
            SceneMonitor.Rect maximizedWork = new SceneMonitor.Rect { Left = 0, Top = 0, Right = 800, Bottom = 560 };
            SceneMonitor.Rect maximizedFrame = new SceneMonitor.Rect { Left = 0, Top = 0, Right = 800, Bottom = 600 };
            bool maximizedCovers = false; bool maximizedFits = true;
            // The fits flag starts true here; with a frame equal to the monitor bounds the result
            // stays fits and not covers.
            SceneMonitor.ClassifyBounds(maximizedFrame, maximizedWork, maximizedBounds, true, true, ref maximizedCovers, ref maximizedFits);
            Expect(maximizedFits && !maximizedCovers, "maximized foreground remains eligible for peek even when its frame touches monitor edges");
            // A frame inset 8 pixels inside the 800 by 560 work area must count as fitting when
            // both flags start false.
            SceneMonitor.Rect customFrame = new SceneMonitor.Rect { Left = 8, Top = 8, Right = 792, Bottom = 552 };
            maximizedCovers = false; maximizedFits = false;
            SceneMonitor.ClassifyBounds(customFrame, maximizedWork, maximizedBounds, true, true, ref maximizedCovers, ref maximizedFits);
            Expect(maximizedFits && !maximizedCovers, "custom work-area maximization is identified before fullscreen classification");
            // This is the same rectangle as the first frame; only the starting fits value differs,
            // and the expected outcome flips to covers and not fits, so the ClassifyBounds result
            // depends on the incoming ref values.
            SceneMonitor.Rect fullFrame = new SceneMonitor.Rect { Left = 0, Top = 0, Right = 800, Bottom = 600 };
            maximizedCovers = false; maximizedFits = false;
            SceneMonitor.ClassifyBounds(fullFrame, maximizedWork, maximizedBounds, true, true, ref maximizedCovers, ref maximizedFits);
            Expect(maximizedCovers && !maximizedFits, "true fullscreen still remains a fullscreen scene");

            // A fresh engine is used and every step passes the same time, so only the number of
            // samples drives the debounce.
            var engine = new SceneEngine();
            var now = TimeSpan.Zero;
            Expect(engine.Step(options, game, now, null) == SceneKind.None && !engine.Settled, "single sample is debounced");
            Expect(engine.Step(options, game, now, null) == SceneKind.Game, "confirmed game enters DND");
            // Leaving a scene also takes two samples: the first editor sample still reports Game.
            Expect(engine.Step(options, editor, now, null) == SceneKind.Game && engine.Step(options, editor, now, null) == SceneKind.None, "brief focus loss does not flicker");
            // A 25-minute focus started at time zero is active on the next step and has ended when
            // a step arrives exactly at the 25-minute mark.
            engine.StartFocus(now, 25);
            Expect(engine.Step(options, editor, now, null) == SceneKind.Focus && engine.Focusing(now), "manual focus starts immediately");
            var focusDone = TimeSpan.FromMinutes(25);
            Expect(engine.Step(options, editor, focusDone, null) == SceneKind.None && !engine.Focusing(focusDone), "Pomodoro expires on the existing pulse");
            // Across the four combinations checked, the first flag that is set decides the
            // priority, in the order DoNotDisturb, ResourceAlert, Greeting, then Idle.
            Expect(CompanionLoop.Priority(true, true, true) == CompanionPriority.DoNotDisturb && CompanionLoop.Priority(false, true, true) == CompanionPriority.ResourceAlert && CompanionLoop.Priority(false, false, true) == CompanionPriority.Greeting && CompanionLoop.Priority(false, false, false) == CompanionPriority.Idle, "priority order");
            // A seeded Random keeps the greeting choice repeatable between runs.
            var rhythm = new RhythmEngine(new Random(1));
            var clock = DateTimeOffset.Now;
            RhythmOptions rhythmOptions = new RhythmOptions { Enabled = true, Sleep = false };
            rhythm.Reconfigure(true);
            // Only the last two flags change between these steps: with the first set nothing is
            // pending; with the second set the pending text must be one of the pipe-separated
            // Recovered texts; after Delivered at the same instant, another step picks nothing.
            rhythm.Step(rhythmOptions, clock, now, 0, true, false);
            Expect(rhythm.Pending == null, "no pending greeting during DND");
            rhythm.Step(rhythmOptions, clock, now, 0, false, true);
            Expect(SceneText.Get("Recovered").Split('|').Contains(rhythm.Pending), "only recovery greeting is selected after DND");
            rhythm.Delivered(clock, now);
            rhythm.Step(rhythmOptions, clock, now, 0, false, true);
            Expect(rhythm.Pending == null, "recovery respects cooldown");

            options.Display = SceneDisplay.Edge;
            options.FocusMinutes = 31; options.IdleMinutes = 12;
            // Normalize turns the CRLF-separated rules into the semicolon form exe:abc;title:Call
            // that the reload check compares against.
            options.MeetingRules = SceneOptions.Normalize("exe:abc\r\ntitle:Call");
            options.Allow = "exe:Safe"; options.Block = "title:Quiet";
            settings.Save();
            // A second Config on the same path reads the file just written, so the check covers
            // both saving and loading.
            var reloaded = new Config(Path.Combine(root, "settings.txt"));
            Expect(reloaded.Scene.Enabled && reloaded.Scene.Maximized && reloaded.Scene.Display == SceneDisplay.Edge && reloaded.Scene.FocusMinutes == 31 && reloaded.Scene.IdleMinutes == 12 && reloaded.Scene.MeetingRules == "exe:abc;title:Call" && reloaded.Scene.Allow == "exe:Safe" && reloaded.Scene.Block == "title:Quiet", "scene settings round trip");

            var pet = new Pet(settings, startup, false);
            // EnsureHandle creates the native window without showing it, so the scene calls below
            // run against a real handle.
            new System.Windows.Interop.WindowInteropHelper(pet).EnsureHandle();
            var viewbox = (System.Windows.Controls.Viewbox)pet.Content;
            var stage = (System.Windows.Controls.Canvas)viewbox.Child;
            // The speech bubble and the badge are found only by their widths, 218 and 72; Single
            // throws if the canvas holds none or several borders of that width.
            var bubble = stage.Children.OfType<System.Windows.Controls.Border>().Single(border => border.Width == 218);
            var badge = stage.Children.OfType<System.Windows.Controls.Border>().Single(border => border.Width == 72);
            // The starting position and width are kept so the hide check can prove the edge shrink
            // was undone.
            double originalX = pet.Left, originalY = pet.Top, originalWidth = pet.Width;
            // Petting comes just before the game scene, which must then leave the bubble invisible
            // and the stage closed to input.
            pet.PetMe(); pet.SetScene(SceneKind.Game, options, false);
            Expect(pet.Width < originalWidth && !stage.IsHitTestVisible && bubble.Opacity == 0, "edge mode shrinks, cancels visible speech, and locks game input");
            pet.Ping(); pet.PetMe(); Expect(!pet.TryShowRhythmGreeting("test", false) && bubble.Opacity == 0, "ping and click do not bypass scene suppression");
            // Going straight from edge to hide must restore the saved position and width.
            options.Display = SceneDisplay.Hide; pet.SetScene(SceneKind.Fullscreen, options, false);
            Expect(stage.Opacity == 0 && !stage.IsHitTestVisible && pet.Width == originalWidth && pet.Left == originalX && pet.Top == originalY, "hidden scene restores pre-edge position and passes input");
            options.Display = SceneDisplay.Dim; pet.SetScene(SceneKind.Fullscreen, options, false);
            // This is an exact double comparison, so the presentation must set the literal value
            // .30.
            Expect(stage.Opacity == .30, "dim presentation");
            options.Display = SceneDisplay.Quiet; pet.SetScene(SceneKind.Fullscreen, options, false);
            Expect(stage.Opacity == 1 && bubble.Opacity == 0, "quiet presentation");
            pet.SetScene(SceneKind.Meeting, options, false);
            Expect(badge.Visibility == Visibility.Visible && bubble.Opacity == 0, "meeting uses a static badge without bubble");
            pet.SetScene(SceneKind.Focus, options, false);
            Expect(badge.Visibility == Visibility.Collapsed && bubble.Opacity == 0, "focus clears meeting badge");
            pet.SetScene(SceneKind.None, options, false);
            Expect(stage.Opacity == 1 && stage.IsHitTestVisible && pet.Width == originalWidth, "normal input and presentation restored");

            var settingsWindow = new SceneSettings(pet, settings);
            // Renders the settings content at 415 by 615 into a PNG under root; both windows are
            // then closed so the run leaves none open.
            SelfTest.Snap((FrameworkElement)settingsWindow.Content, 415, 615, Path.Combine(root, "scene-settings-render.png"));
            settingsWindow.Close(); pet.Close();
        }
    }
}
