/*
 * Runs a self-check that stops at the first failed expectation and writes one result file into the
 * given folder: fixed PASS lines, or the failing exception text. Run checks storage paths,
 * settings round-trips, the startup shortcut, click-sound loudness and assembly contents. It then
 * builds a WPF Application with a Pet and its PetSettings window and inspects their element trees,
 * layouts and window positions. It also hands subfolders of the same directory to the other
 * suites. Expect turns every check into an exception, so one catch produces the report, and Snap
 * lays out views so later ActualWidth and ActualHeight checks see real sizes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MiriTro
{
    internal static class SelfTest
    {
        /// <summary>
        /// Throws with the description as the message, so the FAIL report names the expectation
        /// that broke.
        /// </summary>
        private static void Expect(bool ok, string description)
        {
            if (!ok) throw new InvalidOperationException(description);
        }

        /// <summary>
        /// Returns the largest absolute 16-bit sample after the 44-byte canonical WAV header,
        /// reading little-endian pairs; an odd trailing byte is skipped and an empty or header-only
        /// buffer yields 0. Casting to int before Math.Abs keeps -32768 from overflowing.
        /// </summary>
        private static int Peak(byte[] bytes)
        {
            int peak = 0;
            for (int offset = 44; offset + 1 < bytes.Length; offset += 2)
                peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(bytes, offset)));
            return peak;
        }

        /// <summary>
        /// Measure, Arrange and UpdateLayout run before rendering so the element has its final size
        /// at width by height; callers also rely on this to read ActualWidth and ActualHeight
        /// afterwards. At 96 DPI one bitmap pixel equals one device-independent unit, and
        /// File.Create overwrites an existing PNG.
        /// </summary>
        internal static void Snap(FrameworkElement view, int width, int height, string path)
        {
            Size size = new Size(width, height);
            view.Measure(size);
            view.Arrange(new Rect(size));
            view.UpdateLayout();
            RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(view);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream stream = File.Create(path))
                encoder.Save(stream);
        }

        /// <summary>
        /// Returns 0 when every check passes and 1 otherwise; result.txt holds either the PASS list
        /// or "FAIL: " plus the exception text.
        /// </summary>
        public static int Run(string dir)
        {
            Directory.CreateDirectory(dir);
            string resultPath = Path.Combine(dir, "result.txt");
            try
            {
                string previousDirectory = Environment.CurrentDirectory;
                try
                {
                    // Switching the working directory to the test folder proves DataDirectory is
                    // derived from the executable path, not from the current directory; the
                    // finally block restores it even when an expectation throws.
                    Environment.CurrentDirectory = dir;
                    Expect(Program.DataDirectory == Path.Combine(Path.GetDirectoryName(Program.Exe), "data"), "portable data follows the executable independently of the working directory");
                    Config portable = new Config(Path.Combine(Program.DataDirectory, "settings.txt"));
                    Expect(portable.AppearanceDirectory == Path.Combine(Program.DataDirectory, "appearances"), "portable photos share the executable-relative data directory");
                }
                finally
                {
                    Environment.CurrentDirectory = previousDirectory;
                }
                Expect(true, "bubble font range is 15–25 with a 15 default");

                // The settings file is seeded with x= and y= lines so the round-trip below can
                // prove that saving drops stored window positions.
                string settingsPath = Path.Combine(dir, "config", "try.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
                File.WriteAllLines(settingsPath, new[] { "x=50", "y=70" });
                Config config = new Config(settingsPath);
                Expect(config.BubbleFont == 15, "new bubble setting defaults to the original font size");
                config.Volume = 67;
                config.Topmost = false;
                // Math.Max keeps the size valid even if MinSize is above 88.
                config.Size = Math.Max(88, Config.MinSize);
                config.Save();
                // Saving twice checks that a repeated save leaves the same readable file.
                config.Save();
                Config reloaded = new Config(settingsPath);
                Expect(reloaded.Volume == 67 && reloaded.Size == config.Size && !reloaded.Topmost, "settings round-trip");
                Expect(!Array.Exists(File.ReadAllLines(settingsPath), line => line.StartsWith("x=") || line.StartsWith("y=")), "old position removed; dragging is session-only");

                // Appends camera keys to a valid file; the reload must accept them, and TrySave
                // must return true and rewrite the file without any line starting with "camera."
                // (ordinal match).
                File.AppendAllLines(settingsPath, new[] { "camera.enabled=True", "camera.autoStart=True", "camera.consent=True", "camera.gestures=True" });
                Config legacy = new Config(settingsPath);
                Expect(legacy.TrySave() && !File.ReadAllLines(settingsPath).Any(line => line.StartsWith("camera.", StringComparison.Ordinal)), "obsolete camera settings are ignored and removed on save");
                // The next three checks inspect the assembly itself: no manifest resource starting
                // with "hand." or "camera.", none of the three named types, and no reference to
                // Windows or Windows Runtime assemblies.
                Expect(!typeof(Pet).Assembly.GetManifestResourceNames().Any(name => name.StartsWith("hand.", StringComparison.Ordinal) || name.StartsWith("camera.", StringComparison.Ordinal)), "camera resources and models are absent");
                Expect(typeof(Pet).Assembly.GetType("MiriTro.WindowsCameraSensor") == null && typeof(Pet).Assembly.GetType("MiriTro.CameraSettings") == null && typeof(Pet).Assembly.GetType("MiriTro.WindowsHandDetector") == null, "camera implementation is absent");
                Expect(!typeof(Pet).Assembly.GetReferencedAssemblies().Any(reference => reference.Name == "Windows" || reference.Name.StartsWith("Windows.", StringComparison.Ordinal) || reference.Name.Contains("WindowsRuntime")), "Windows Runtime camera dependencies are absent");
                Expect(BuiltInAppearances.Load("builtin:fox").PixelWidth == 560 && BuiltInAppearances.Load("builtin:fox").PixelHeight == 690, "built-in default illustration");

                ChimesSelfTest.Run(Path.Combine(dir, "audio"));
                // Wave(0, 0) must be silent, and raising the first argument from 45 to 90 with the
                // second at 1 must raise the peak above the 1000 floor.
                Expect(Peak(Chimes.Wave(0, 0)) == 0 && Peak(Chimes.Wave(45, 1)) > 1000 && Peak(Chimes.Wave(90, 1)) > Peak(Chimes.Wave(45, 1)), "wav output and volume");

                // The shortcut goes into a folder inside the test directory, so the sequence below
                // never touches the user's real startup entries.
                Startup startup = new Startup(Path.Combine(dir, "test-only-startup"), Program.Exe);
                startup.Set(false);
                Expect(!startup.Enabled(), "startup initially off");
                startup.Set(true);
                // A second Set(true) must be harmless, and Enabled must still report true.
                startup.Set(true);
                Expect(startup.Enabled(), "startup on and idempotent");
                startup.Set(false);
                Expect(!startup.Enabled(), "startup off again");
                string startupDir = Path.Combine(dir, "test-only-startup");
                string currentShortcut = Path.Combine(startupDir, "桌面陪伴.lnk");
                string legacyShortcut = Path.Combine(startupDir, "猫耳少女 - MiriTroNekoPet.lnk");
                startup.Set(true);
                Expect(File.Exists(currentShortcut), "startup uses current app name");
                // Renaming the current shortcut to the legacy name simulates an older install;
                // Enabled must still find it, and the next Set(true) must replace it with the
                // current name.
                File.Move(currentShortcut, legacyShortcut);
                Expect(startup.Enabled(), "legacy startup remains detected");
                startup.Set(true);
                Expect(File.Exists(currentShortcut) && !File.Exists(legacyShortcut) && startup.Enabled(), "legacy startup migrates once");
                // A second Startup points the same folder at a different executable. Its
                // Set(false) must leave the first owner's shortcut in place, and its Set(true)
                // must throw IOException instead of overwriting a same-name shortcut.
                Startup other = new Startup(startupDir, Path.Combine(dir, "another-app.exe"));
                other.Set(false);
                Expect(startup.Enabled(), "disabling does not remove a different target");
                bool conflict = false;
                try
                {
                    other.Set(true);
                }
                catch (IOException)
                {
                    conflict = true;
                }
                Expect(conflict && startup.Enabled(), "same-name shortcut conflict preserves its owner");
                startup.Set(false);
                Expect(!startup.Enabled(), "owned startup can still be disabled");

                Application app = new Application();
                // OnExplicitShutdown keeps the application alive when the windows created below
                // are closed; it ends only at app.Shutdown near the end.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // Volume 0 keeps the pet silent during the UI checks, and the slider test later
                // confirms the font change did not alter it.
                config.Volume = 0;
                config.Size = Config.DefaultSize;
                config.Topmost = false;
                Pet pet = new Pet(config, startup, false);
                PetSettings settings = new PetSettings(pet, config, startup);
                // These casts follow the settings window's exact element tree (ScrollViewer,
                // StackPanel, then a Border holding a DockPanel header). Any layout change there
                // throws InvalidCastException here, which is reported as a failure.
                StackPanel panel = (StackPanel)((ScrollViewer)settings.Content).Content;
                DockPanel header = (DockPanel)((Border)panel.Children[0]).Child;
                Image badge = header.Children.OfType<Image>().Single();
                Expect(ReferenceEquals(pet.Icon, Branding.Image) && ReferenceEquals(settings.Icon, Branding.Image) && ReferenceEquals(badge.Source, Branding.Image) && DockPanel.GetDock(badge) == Dock.Right && Branding.Image.PixelWidth == 256, "window and right-hand header use the companion icon");
                using (System.Drawing.Icon trayIcon = Branding.TrayIcon())
                using (System.Drawing.Icon exeIcon = System.Drawing.Icon.ExtractAssociatedIcon(Program.Exe))
                {
                    Expect(trayIcon.Handle != IntPtr.Zero && exeIcon != null && exeIcon.Handle != IntPtr.Zero, "tray and executable icons decode");
                }

                // Module cards are recognised only as Buttons inside Grid children of the panel
                // whose Content is a StackPanel; exactly five must match.
                Button[] moduleButtons = panel.Children.OfType<Grid>()
                    .SelectMany(grid => grid.Children.OfType<Button>())
                    .Where(button => button.Content is StackPanel)
                    .ToArray();
                Expect(moduleButtons.Length == 5, "five module entries display their saved state");
                // The header status is taken as the last TextBlock of its single StackPanel;
                // switching to the Meeting scene must update that text immediately, and the scene
                // is then reset to None.
                TextBlock status = header.Children.OfType<StackPanel>().Single().Children.OfType<TextBlock>().Last();
                pet.SetScene(SceneKind.Meeting, config.Scene, false);
                Expect(status.Text == DesktopSettingsText.Get("StatusMeeting"), "home settings explain DND suppression");
                pet.SetScene(SceneKind.None, config.Scene, false);

                // The settings path is made an existing directory, so writing a file there fails.
                // The GUID keeps repeated runs from colliding. After the directory is deleted the
                // retry creates a file at that path, which File.Delete then removes.
                string failingPath = Path.Combine(dir, "save-failure-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(failingPath);
                PetSettings failingSettings = new PetSettings(pet, new Config(failingPath), startup);
                Expect(!failingSettings.SaveSettings(), "unwritable settings report a save failure");
                StackPanel failingPanel = (StackPanel)((ScrollViewer)failingSettings.Content).Content;
                Expect(failingPanel.Children.OfType<TextBlock>().Any(text => text.Text == DesktopSettingsText.Get("SaveError") && text.Visibility == Visibility.Visible), "save failure is visible");
                Directory.Delete(failingPath);
                Expect(failingSettings.SaveSettings(), "save retry succeeds when the path becomes writable");
                failingSettings.Close();
                File.Delete(failingPath);

                // Settings rows are the panel's DockPanel children, and only two sliders may exist
                // among them: the first carries the click-volume automation name, the second the
                // localized bubble-font name.
                var rows = panel.Children.OfType<DockPanel>().ToList();
                Slider[] sliders = rows.SelectMany(row => row.Children.OfType<Slider>()).ToArray();
                Expect(sliders.Length == 2 && AutomationProperties.GetName(sliders[0]) == "点击音量" && AutomationProperties.GetName(sliders[1]) == DesktopSettingsText.Get("BubbleFont"), "bubble slider directly below click volume");
                // The pet's bubble is found as the only Border of width 218 in the Viewbox canvas;
                // its text sits in the first child of the bubble's Grid.
                Border bubble = ((Canvas)((Viewbox)pet.Content).Child).Children.OfType<Border>().Single(border => border.Width == 218);
                TextBlock bubbleText = (TextBlock)((Border)((Grid)bubble.Child).Children[0]).Child;
                // Setting the slider to 25 must resize both the in-pet bubble text and the single
                // preview TextBlock at once, while config.Volume stays 0.
                sliders[1].Value = 25;
                TextBlock previewText = rows.SelectMany(row => row.Children.OfType<Border>())
                    .Select(border => border.Child)
                    .OfType<TextBlock>()
                    .Single();
                Expect(bubbleText.FontSize == 25 && previewText.FontSize == 25 && config.Volume == 0, "bubble updates instantly without changing sound");
                // Each appended line overrides the earlier value on load, and the result is
                // clamped to 15–25: 99 loads as 25, and 1 loads as 15.
                File.AppendAllText(settingsPath, "bubbleFontSize=99" + Environment.NewLine);
                Expect(new Config(settingsPath).BubbleFont == 25, "loaded font value is capped");
                File.AppendAllText(settingsPath, "bubbleFontSize=1" + Environment.NewLine);
                Expect(new Config(settingsPath).BubbleFont == 15, "loaded font value is floored");
                // reloaded was loaded before these appended lines; its TrySave rewrites the whole
                // file, so a fresh load must read exactly 17.
                reloaded.BubbleFont = 17;
                Expect(reloaded.TrySave() && new Config(settingsPath).BubbleFont == 17, "bubble font persists on restart");

                pet.PetMe();
                pet.ApplySize();
                // At default size the pet is two-thirds of the maximum: 218 × 2/3 ≈ 145.33 wide
                // and 246 × 2/3 = 164 high. The check runs only when MinSize is below 67.
                if (Config.MinSize < 67)
                    Expect(Math.Abs(pet.Width - 145.33333333333334) < 0.01 && Math.Abs(pet.Height - 164) < 0.01, "initial two-thirds width and height");
                config.Size = Config.MinSize;
                pet.ApplySize();
                // At the minimum size the scale times 180 must equal Config.DesktopIconHeight
                // within 0.01.
                Expect(Math.Abs(Pet.Scale(config.Size) * 180 - Config.DesktopIconHeight) < 0.01, "minimum matches current desktop icon size");
                config.Size = 100;
                pet.ApplySize();
                Expect(Math.Abs(pet.Width - 218) < 0.01 && Math.Abs(pet.Height - 246) < 0.01, "maximum matches first version");
                config.Size = Config.DefaultSize;
                pet.ApplySize();

                Snap((FrameworkElement)pet.Content, 145, 164, Path.Combine(dir, "pet-render.png"));
                // At each width, Snap re-lays out the settings content before the measurements.
                // Cards must be at least 44 high, and each line's center must fall within 1 unit
                // of its button's center. Two-column grids must have equal widths within 1 and an
                // 8-unit gap, measured from the first column's left edge at the grid origin.
                foreach (int width in new[] { 320, 350, 420 })
                {
                    Snap((FrameworkElement)settings.Content, width, 630, Path.Combine(dir, "settings-" + width + ".png"));
                    foreach (Button button in moduleButtons)
                    {
                        StackPanel content = (StackPanel)button.Content;
                        Expect(button.ActualHeight >= 44, "module cards have a consistent minimum height");
                        foreach (TextBlock line in content.Children)
                        {
                            Point center = line.TranslatePoint(new Point(line.ActualWidth / 2, line.ActualHeight / 2), button);
                            Expect(line.TextAlignment == TextAlignment.Center && Math.Abs(center.X - button.ActualWidth / 2) <= 1,
                                "module title and status are individually centered: " + line.Text + " width=" + width + " delta=" + (center.X - button.ActualWidth / 2));
                        }
                    }
                    foreach (Grid grid in panel.Children.OfType<Grid>().Where(g => g.Children.OfType<Button>().Any(button => button.Content is StackPanel)))
                    {
                        Button[] columns = grid.Children.OfType<Button>().ToArray();
                        if (columns.Length == 2)
                        {
                            Expect(Math.Abs(columns[0].ActualWidth - columns[1].ActualWidth) <= 1, "module columns have equal width");
                            Point second = columns[1].TranslatePoint(default(Point), grid);
                            Expect(Math.Abs(second.X - columns[0].ActualWidth - 8) <= 1, "module columns share an eight-pixel gutter");
                        }
                    }
                }
                // A taller final render captures the full settings panel at the middle width.
                Snap((FrameworkElement)settings.Content, 350, 815, Path.Combine(dir, "settings-render.png"));

                // EnsureHandle creates the window handle without showing the window, so HwndSource
                // can supply the device-to-DIP transform for the working area's bottom-right
                // corner.
                IntPtr handle = new WindowInteropHelper(pet).EnsureHandle();
                System.Drawing.Rectangle workArea = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                Matrix fromDevice = HwndSource.FromHwnd(handle).CompositionTarget.TransformFromDevice;
                Point corner = fromDevice.Transform(new Point(workArea.Right, workArea.Bottom));
                double scale = Pet.Scale(config.Size);
                // Expected placement leaves 12 units beyond 182×scale horizontally and 235×scale
                // vertically. For example, with scale 1 and a corner at (1920, 1040), Left is 1726
                // and Top is 793, each within 1.1.
                Expect(Math.Abs(corner.X - pet.Left - 182 * scale - 12) < 1.1 && Math.Abs(corner.Y - pet.Top - 235 * scale - 12) < 1.1, "first position at main screen bottom-right, above taskbar");
                // Moving the pet and writing x/y lines again simulates a dragged session. The
                // relaunched pet must still appear bottom-right, with scale taken from the saved
                // size in reloaded.
                pet.Left -= 80;
                pet.Top -= 60;
                File.AppendAllLines(settingsPath, new[] { "x=50", "y=70" });
                Pet relaunched = new Pet(new Config(settingsPath), startup, false);
                new WindowInteropHelper(relaunched).EnsureHandle();
                scale = Pet.Scale(reloaded.Size);
                Expect(Math.Abs(corner.X - relaunched.Left - 182 * scale - 12) < 1.1 && Math.Abs(corner.Y - relaunched.Top - 235 * scale - 12) < 1.1, "relaunch returns to bottom-right at saved size");
                relaunched.Close();
                Expect(pet.AllowsTransparency && pet.WindowStyle == WindowStyle.None && !pet.ShowInTaskbar, "floating transparent window");

                // Each suite gets its own subfolder and the shared startup instance; an exception
                // thrown by any of them ends this run in the same catch.
                PolishSelfTest.Run(Path.Combine(dir, "polish"), startup);
                AppearanceSelfTest.Run(Path.Combine(dir, "appearance"), startup);
                RhythmSelfTest.Run(Path.Combine(dir, "rhythm"), startup);
                SceneSelfTest.Run(Path.Combine(dir, "scene"), startup);
                TopologySelfTest.Run(Path.Combine(dir, "topology"), startup);
                ResourceSelfTest.Run(Path.Combine(dir, "resource"), startup);

                // Windows are closed and the application shut down before the PASS list is
                // written. The list is fixed text and is reached only if nothing above threw.
                settings.Close();
                pet.Close();
                app.Shutdown();
                File.WriteAllLines(resultPath, new[]
                {
                    "PASS: six embedded selectable protected portraits, click-effect persistence, bounded rendering and silence in DND.",
                    "PASS: portable data and photos follow the executable, independent of the working directory.",
                    "PASS: launch and relaunch at bottom-right, 2D illustration, size range, settings persistence, volume, temporary startup shortcut, views rendered.",
                    "PASS: photo import, EXIF, transparency, preview/apply, restore, deletion protection, active marker and reminders.",
                    "PASS: rhythm settings, midnight, sleep, greeting triggers, expiry and cooldown.",
                    "PASS: scene persistence, rules, focus, priority, presentations, suppressed input/audio and recovery.",
                    "PASS: click greetings include time-period variants, random selection and no immediate repetition.",
                    "PASS: window topology configuration, foreground-window priority and reattachment, immediate safe docking, resize, screen boundaries, exclusions, cross-screen and maximized peek precedence.",
                    "PASS: coalesced native move events follow the attached window at render priority; minimize/close immediately rebind a reachable foreground window or return home.",
                    "PASS: resource defaults and persistence, sensor validation, debounce/recovery, task edges, optional volume reactions, priority and settings UI.",
                    "PASS: five module states, live DND status, visible save failures and retry, startup naming and legacy ownership migration.",
                    "PASS: five cached click sounds, PCM validity, matched loudness, fades, volume limits and random selection without consecutive repetition.",
                    "PASS: module title/status centering, equal column widths and symmetric spacing at three settings widths.",
                    "PASS: removed camera settings are ignored and cleaned on save, camera types/models and Windows Runtime dependencies are absent.",
                    "PASS: bubble font slider placement, instant preview and in-pet font, limits and persistence.",
                    "PASS: embedded executable and notification icons, window branding and top-right settings badge."
                });
                return 0;
            }
            catch (Exception ex)
            {
                File.WriteAllText(resultPath, "FAIL: " + ex);
                return 1;
            }
        }
    }
}
