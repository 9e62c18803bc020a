/*
 * Exercises window-aware pet placement on a single 800x600 screen whose work area fills it. Settle
 * steps a fresh PetPlacement and moves the art rectangle to each returned position until the pose
 * stops being Walk. The assertions then check the resulting pose, position and visible slice.
 * Other tests follow a placed pet with WindowAttachment as its window moves, and round-trip
 * topology options through key=value lines.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Xunit;

namespace MiriTro.Tests
{
    public class TopologyTests
    {
        static readonly DesktopScreen[] Screens = { new DesktopScreen(new Rect(0, 0, 800, 600), new Rect(0, 0, 800, 600)) };
        /// <summary>
        /// The test window's left edge is at 400 and its top at 160, with a size of 220x290, so its
        /// right edge is 620 and its bottom 450.
        /// </summary>
        static readonly DesktopWindow Notepad = Window(1, new Rect(400, 160, 220, 290));

        static DesktopWindow Window(int handle, Rect frame, bool max = false, bool full = false)
        {
            // The handle number is reused as the second constructor argument, and the sample's
            // fullscreen and maximized flags come from the parameters.
            return new DesktopWindow(new IntPtr(handle), (uint)handle, frame, 0, false, false,
                new ForegroundSample("notepad", "test", full, max));
        }

        static TopologySnapshot Map(DesktopWindow window, bool foreground = true)
        {
            // Passing IntPtr.Zero as the foreground lets tests check behaviour when the window is
            // not in front.
            return new TopologySnapshot(Screens, new[] { window }, foreground ? window.Handle : IntPtr.Zero, true);
        }

        static Placement Settle(TopologySnapshot map, Rect art, TopologyOptions options)
        {
            var engine = new PetPlacement();
            // Fourteen steps bound the walk, and a route still walking after that fails the test.
            for (int i = 0; i < 14; i++)
            {
                Placement last = engine.Step(map, art, options, false);
                art.Location = last.Position;
                if (last.Pose != TopologyPose.Walk)
                {
                    return last;
                }
            }
            throw new InvalidOperationException("route did not settle");
        }

        [Fact]
        public void PlacementPeeksSitsOrPerchesBesideTheWindow()
        {
            var options = new TopologyOptions { Enabled = true, Sensitivity = 3 };
            // The 70x90 art ends at x 355, left of the window edge at 400. It settles into a peek
            // whose visible slice is cut off at that edge.
            Placement peek = Settle(Map(Notepad), new Rect(285, 210, 70, 90), options);
            Assert.Equal(TopologyPose.Peek, peek.Pose);
            Assert.Same(Notepad, peek.Target);
            Assert.Equal(400, peek.VisibleSlice.Value.Right);
            options.Peek = false;
            Assert.Equal(TopologyPose.Sit, Settle(Map(Notepad), new Rect(285, 210, 70, 90), options).Pose);
            // Starting above the window gives Perch instead, since the art's bottom at 138 is
            // above the window's top at 160.
            Assert.Equal(TopologyPose.Perch, Settle(Map(Notepad), new Rect(445, 48, 70, 90), options).Pose);
            options.Climb = false;
            // With climbing also off, no pose is chosen.
            Assert.Equal(TopologyPose.None, Settle(Map(Notepad), new Rect(285, 210, 70, 90), options).Pose);
            Rect still = new Rect(285, 210, 70, 90);
            // Default options leave placement disabled, so a step keeps the art where it is.
            Assert.Equal(still.Location, new PetPlacement().Step(Map(Notepad), still, new TopologyOptions(), false).Position);
        }

        [Fact]
        public void FullscreenAndMaximizedWindowsUseCornersOrAnEdgePeek()
        {
            var options = new TopologyOptions { Enabled = true, Sensitivity = 3, Peek = false };
            Placement corner = Settle(Map(Window(2, Screens[0].Bounds, false, true)), new Rect(320, 250, 70, 90), options);
            Assert.Equal(TopologyPose.Corner, corner.Pose);
            DesktopWindow maximized = Window(3, Screens[0].Work, true);
            // Against a maximized window filling the 800x600 screen, the pet settles at 723,503.
            // That is 800-70-7 and 600-90-7, a 7-pixel margin from the bottom-right corner.
            Assert.Equal(new Point(723, 503), Settle(Map(maximized), new Rect(670, 446, 70, 90), options).Position);
            options.PeekMaximized = true;
            Placement edge = Settle(Map(maximized), new Rect(670, 446, 70, 90), options);
            Assert.Equal(TopologyPose.MaximizedPeek, edge.Pose);
            // The edge peek sits 4 pixels further right, at x 727.
            Assert.Equal(727, edge.Position.X);
            // When the maximized window is not in the foreground, the edge peek is not used.
            Assert.NotEqual(TopologyPose.MaximizedPeek, Settle(Map(maximized, false), new Rect(21, 446, 70, 90), options).Pose);
            var blind = new TopologySnapshot(Screens, new DesktopWindow[0], IntPtr.Zero, false);
            // The snapshot has no windows and its last flag is false. Art reaching past the right
            // edge (770+70=840) is moved left, to an x below 740.
            Assert.True(new PetPlacement().Step(blind, new Rect(770, 220, 70, 90), options, false).Position.X < 740);
        }

        [Fact]
        public void AttachmentFollowsTheWindowAndLetsGoOffTheWorkArea()
        {
            var art = new Rect(285, 210, 70, 90);
            Placement peek = Settle(Map(Notepad), art, new TopologyOptions { Enabled = true, Sensitivity = 3 });
            // The attachment keeps the settled placement tied to its window so that Follow can
            // carry the pet along with it.
            var attachment = new WindowAttachment(peek, art, Screens);
            // Moving the window to 407,168 shifts the slice edge to the new left edge and moves
            // the pet down by the same 8 pixels.
            Placement moved = attachment.Follow(new Rect(407, 168, 230, 280), art.Size, false);
            Assert.Equal(TopologyPose.Peek, moved.Pose);
            Assert.Equal(407, moved.VisibleSlice.Value.Right);
            Assert.Equal(peek.Position.Y + 8, moved.Position.Y);
            // A move of 270 right and 120 down carries the pet by exactly that vector, even though
            // the window's size changed.
            Assert.Equal(peek.Position + new Vector(270, 120), attachment.Follow(new Rect(670, 280, 130, 250), art.Size, false).Position);
            // Near the left screen edge the pet would leave the work area, so Follow returns null.
            Assert.Null(attachment.Follow(new Rect(5, 160, 240, 290), art.Size, false));
            // A rectangle one pixel inside each screen edge still counts as covering, while one
            // that stops 40 pixels short of the bottom does not.
            Assert.True(attachment.CoversScreen(new Rect(1, 1, 798, 598)));
            Assert.False(attachment.CoversScreen(new Rect(0, 0, 800, 560)));
        }

        [Fact]
        public void OptionsRoundTripAndIgnoreBadValues()
        {
            var lines = new List<string>();
            new TopologyOptions { Enabled = true, Peek = false, PeekMaximized = true, CrossScreen = true, Sensitivity = 3,
                Exclude = SceneOptions.Normalize("exe:notepad.exe\r\ntitle:Confidential") }.Write(lines);
            // The out-of-range sensitivity 4 and the non-boolean climb value are ignored, leaving
            // Sensitivity at 3 and Climb true.
            lines.AddRange(new[] { "topology.sensitivity=4", "topology.climb=no" });
            var read = new TopologyOptions();
            foreach (string line in lines)
            {
                string[] fields = line.Split(new[] { '=' }, 2);
                read.Read(fields[0], fields[1]);
            }
            Assert.True(read.Enabled && read.Climb && !read.Peek && read.PeekMaximized && read.CrossScreen);
            Assert.Equal(3, read.Sensitivity);
            // Exclude rules stored in normalised form still match the notepad window's facts.
            Assert.True(SceneEngine.Matches(read.Exclude, Notepad.Facts));
            // An excluded process and a fullscreen window are both refused the maximized peek,
            // while another maximized process is accepted.
            Assert.False(read.WantsMaximizedPeek(new ForegroundSample("notepad", "", false, true)));
            Assert.True(read.WantsMaximizedPeek(new ForegroundSample("word", "", false, true)));
            Assert.False(read.WantsMaximizedPeek(new ForegroundSample("word", "", true, true)));
        }
    }
}
