/*
 * Exercises the scene classifier, the stepping engine that adds focus sessions, the text form of
 * scene options, and the bounds check that tells maximized windows from fullscreen ones. Classify
 * is called as a pure function of options and one foreground sample, sometimes with topology
 * options as well. Step keeps state across calls on a single engine instance. The options test
 * writes settings as key=value lines and feeds each line back through Read.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace MiriTro.Tests
{
    public class SceneTests
    {
        /// <summary>
        /// Samples take a process name, a title, then the fullscreen and maximized flags. The game
        /// and meeting samples are fullscreen, and the maximized sample has an empty title.
        /// </summary>
        static readonly ForegroundSample Game = new ForegroundSample("CS2", "Counter Strike", true, false);
        static readonly ForegroundSample Meeting = new ForegroundSample("browser", "Call | Google Meet", true, false);
        static readonly ForegroundSample Editor = new ForegroundSample("editor", "Notes", false, false);
        static readonly ForegroundSample Maximized = new ForegroundSample("Weixin", "", false, true);

        [Fact]
        public void ClassifyChecksAllowGameMeetingScreenAndBlockInThatOrder()
        {
            var options = new SceneOptions();
            // Default options leave scenes disabled, so even a fullscreen game yields None.
            Assert.Equal(SceneKind.None, SceneEngine.Classify(options, Game));
            options.Enabled = true;
            Assert.Equal(SceneKind.Game, SceneEngine.Classify(options, Game));
            Assert.Equal(SceneKind.Meeting, SceneEngine.Classify(options, Meeting));
            options.Meetings = false;
            // With meeting detection off, the same fullscreen sample falls through to the plain
            // Fullscreen kind.
            Assert.Equal(SceneKind.Fullscreen, SceneEngine.Classify(options, Meeting));
            Assert.Equal(SceneKind.None, SceneEngine.Classify(options, Maximized));
            options.Maximized = true;
            Assert.Equal(SceneKind.Fullscreen, SceneEngine.Classify(options, Maximized));
            var peek = new TopologyOptions { Enabled = true, PeekMaximized = true };
            // When the topology options peek at maximized windows, a maximized window is no longer
            // treated as a scene. Excluding its process brings Fullscreen back.
            Assert.Equal(SceneKind.None, SceneEngine.Classify(options, Maximized, peek));
            peek.Exclude = "exe:weixin.exe";
            Assert.Equal(SceneKind.Fullscreen, SceneEngine.Classify(options, Maximized, peek));
            options.Block = "title:notes";
            // The lower-case block rule notes matches the title Notes, so title matching here
            // ignores case.
            Assert.Equal(SceneKind.Focus, SceneEngine.Classify(options, Editor));
            options.Allow = "exe:cs2;title:Notes";
            // Allow rules win over both the game match and the block rule, returning None.
            Assert.Equal(SceneKind.None, SceneEngine.Classify(options, Game));
            Assert.Equal(SceneKind.None, SceneEngine.Classify(options, Editor));
        }

        [Fact]
        public void StepNeedsTwoSamplesWhileFocusActsAtOnce()
        {
            var options = new SceneOptions { Enabled = true };
            var engine = new SceneEngine();
            // The first sample is only recorded, and a kind is reported once two consecutive steps
            // agree. So one Editor sample after the game keeps Game, and the second drops to None.
            Assert.Equal(SceneKind.None, engine.Step(options, Game, TimeSpan.Zero));
            Assert.False(engine.Settled);
            Assert.Equal(SceneKind.Game, engine.Step(options, Game, TimeSpan.Zero));
            Assert.Equal(SceneKind.Game, engine.Step(options, Editor, TimeSpan.Zero));
            Assert.Equal(SceneKind.None, engine.Step(options, Editor, TimeSpan.Zero));
            // A 25-minute focus session started at zero takes effect on the next step without the
            // two-sample wait, and it has ended by the 25-minute mark.
            engine.StartFocus(TimeSpan.Zero, 25);
            Assert.Equal(SceneKind.Focus, engine.Step(options, Editor, TimeSpan.FromMinutes(1)));
            Assert.True(engine.Settled);
            Assert.Equal(SceneKind.None, engine.Step(options, Editor, TimeSpan.FromMinutes(25)));
            engine.StartFocus(TimeSpan.Zero, 25);
            engine.Step(options, Editor, TimeSpan.FromMinutes(1));
            // Disabling scenes during a session cancels the session, as Focusing reports false
            // afterwards.
            options.Enabled = false;
            Assert.Equal(SceneKind.None, engine.Step(options, Editor, TimeSpan.FromMinutes(2)));
            Assert.False(engine.Focusing(TimeSpan.FromMinutes(2)));
        }

        [Fact]
        public void OptionsNormaliseRulesClampAndRoundTrip()
        {
            // Line breaks become separators, empty rules vanish, and each rule is trimmed at its
            // ends while the space after the colon is kept.
            Assert.Equal("exe:a.exe;title: b", SceneOptions.Normalize("exe:a.exe\r\n;;title: b \n"));
            // Longer input is cut to 3000 characters.
            Assert.Equal(3000, SceneOptions.Normalize(new string('x', 3100)).Length);
            var lines = new List<string>();
            new SceneOptions { Enabled = true, Maximized = true, Games = false, Display = SceneDisplay.Edge,
                IdleMinutes = 12, FocusMinutes = 31, Allow = "exe:Safe", Block = "title:a=b" }.Write(lines);
            // The unparsable or out-of-range values added here are ignored, so Display stays Edge
            // and Idle keeps what was read before.
            lines.AddRange(new[] { "scene.display=7", "scene.idle=maybe" });
            var read = new SceneOptions();
            foreach (string line in lines)
            {
                // Splitting at the first '=' only keeps values such as title:a=b whole.
                string[] fields = line.Split(new[] { '=' }, 2);
                read.Read(fields[0], fields[1]);
            }
            Assert.True(read.Enabled && read.Maximized && !read.Games && read.Idle);
            Assert.Equal(SceneDisplay.Edge, read.Display);
            Assert.Equal(new[] { 12, 31 }, new[] { read.IdleMinutes, read.FocusMinutes });
            Assert.Equal("exe:Safe", read.Allow);
            Assert.Equal("title:a=b", read.Block);
            // Rules that were not changed come back as their defaults.
            Assert.Equal(new SceneOptions().MeetingRules, read.MeetingRules);
            read.Read("scene.idleMinutes", "0");
            read.Read("scene.focusMinutes", "500");
            // Minutes are clamped: 0 rises to 1 and 500 falls to 180.
            Assert.Equal(new[] { 1, 180 }, new[] { read.IdleMinutes, read.FocusMinutes });
        }

        [Fact]
        public void BoundsTellMaximizedFromFullscreen()
        {
            var screen = new SceneMonitor.Rect { Right = 800, Bottom = 600 };
            var work = new SceneMonitor.Rect { Right = 800, Bottom = 560 };
            bool full = false, max = false;
            // The screen is 800x600 and the work area 800x560. A window inset by 8 pixels inside
            // the work area counts as maximized, not fullscreen.
            SceneMonitor.ClassifyBounds(new SceneMonitor.Rect { Left = 8, Top = 8, Right = 792, Bottom = 552 }, work, screen, true, true, ref full, ref max);
            Assert.True(max && !full);
            full = max = false;
            SceneMonitor.ClassifyBounds(screen, work, screen, true, true, ref full, ref max);
            Assert.True(full && !max);
            full = max = false;
            // A window half the screen width fits neither case.
            SceneMonitor.ClassifyBounds(new SceneMonitor.Rect { Right = 400, Bottom = 560 }, work, screen, true, true, ref full, ref max);
            Assert.False(full || max);
            full = max = false;
            // When the work area equals the screen, a screen-sized window is reported as
            // fullscreen, not maximized.
            SceneMonitor.ClassifyBounds(screen, screen, screen, true, true, ref full, ref max);
            Assert.True(full && !max);
        }
    }
}
