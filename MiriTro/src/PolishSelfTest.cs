/*
 * Runs end-to-end checks on live objects and throws an InvalidOperationException carrying the
 * message of the first failed check. It builds a Config on settings.txt in the given directory, an
 * appearance catalog and a Pet. It checks the built-in portraits pixel by pixel, drives the
 * gallery and settings windows by finding controls through their layout and raising Click events,
 * and round-trips settings through fresh Config reads. It also snapshots effect previews to PNG
 * files and exercises the ClickEffects pool, then reaches the pet's private effect player by
 * reflection. Steps depend on earlier writes and on the pet's current scene, so their order
 * matters.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MiriTro {
    static class PolishSelfTest {
        static void Expect(bool ok, string message) { if (!ok) throw new InvalidOperationException(message); }
        internal static void Run(string directory, Startup startup) {
            Directory.CreateDirectory(directory);
            string settings = Path.Combine(directory, "settings.txt");
            // Volume 0 keeps the run silent.
            Config config = new Config(settings) { Volume = 0 };
            AppearanceCatalog catalog = new AppearanceCatalog(config.AppearanceDirectory);
            Pet pet = new Pet(config, startup, false);
            Expect(BuiltInAppearances.Entries().Count() == 6, "six new built-in portraits");
            foreach (AppearanceEntry entry in BuiltInAppearances.Entries()) {
                Expect(!AppearanceCatalog.IsId(entry.Id) && AppearanceCatalog.IsSelectable(entry.Id), "built-in IDs remain separate from imported filenames");
                BitmapSource image = catalog.TryLoad(entry.Id);
                Expect(image != null && image.IsFrozen && image.PixelWidth == 560 && image.PixelHeight == 690, "embedded portrait loads at full size");
                // Converting to Bgra32 puts alpha in byte 3 of every 4-byte pixel, whatever the
                // source format; the stride is 560*4.
                FormatConvertedBitmap raw = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
                byte[] pixels = new byte[560 * 690 * 4]; raw.CopyPixels(pixels, 560 * 4, 0);
                // Alpha of the top-left pixel (index 3) and the top-right pixel (index 559*4+3 =
                // 2239).
                Expect(pixels[3] == 0 && pixels[(560 - 1) * 4 + 3] == 0, "portrait retains transparent corners");
                // The row indices y that contain any pixel with alpha above 127.
                int[] rows = Enumerable.Range(0, 690).Where(y => Enumerable.Range(0, 560).Any(x => pixels[(y * 560 + x) * 4 + 3] > 127)).ToArray();
                // At least 650 of the 690 rows must be drawn, and the last drawn row must fall
                // between 680 and 687, which leaves 2 to 9 empty rows at the bottom.
                Expect(rows.Length >= 650 && rows.Last() >= 680 && rows.Last() <= 687, "visible silhouettes match the original art scale and baseline");
                // A null result from UseAppearance counts as success. Rereading through a new
                // Config stands in for a restart.
                Expect(pet.UseAppearance(entry.Id) == null && new Config(settings).Appearance == entry.Id, "built-in selection survives restart");
                Expect(AppearanceCatalog.DisplayName(entry.Id) == entry.Name, "built-in display name follows selected image");
                // Delete must throw AppearanceError with key DeleteBuiltIn. If it returns, the
                // thrown InvalidOperationException is not caught here and fails the run.
                try { catalog.Delete(entry.Id, string.Empty); throw new InvalidOperationException("deleted a built-in"); }
                catch (AppearanceError problem) { Expect(problem.Key == "DeleteBuiltIn", "shipped portraits cannot be deleted even when inactive"); }
                // Substring(8) drops the eight-character prefix, so builtin:fox would give
                // fox-preview.png.
                SelfTest.Snap(new Image { Source = image, Stretch = Stretch.Uniform }, 140, 173, Path.Combine(directory, entry.Id.Substring(8) + "-preview.png"));
            }
            // Selecting built-ins must not even create the appearance directory.
            Expect(catalog.Entries().Count == 0 && !Directory.Exists(config.AppearanceDirectory), "built-in choices never become removable user uploads");
            Expect(!AppearanceCatalog.IsSelectable("builtin:../bunny") && !AppearanceCatalog.IsSelectable("builtin:unknown"), "unknown and path-like builtin IDs rejected");
            AppearanceSettings appearanceWindow = new AppearanceSettings(pet, config, catalog, _ => false, _ => { });
            // Controls are found by type in a fixed layout; Single throws if the window gains or
            // loses a ComboBox, UniformGrid or DockPanel.
            StackPanel appearanceRoot = (StackPanel)((ScrollViewer)appearanceWindow.Content).Content;
            ComboBox names = appearanceRoot.Children.OfType<ComboBox>().Single();
            Button[] thumbnails = appearanceRoot.Children.OfType<UniformGrid>().Single().Children.OfType<Button>().ToArray();
            Button[] actions = appearanceRoot.Children.OfType<DockPanel>().Single().Children.OfType<Button>().ToArray();
            // Action buttons are matched by their localized captions.
            Button use = actions.Single(b => Equals(b.Content, AppearanceText.Get("Use")));
            Button delete = actions.Single(b => Equals(b.Content, AppearanceText.Get("Delete")));
            Expect(thumbnails.Length == 6 && names.Items.Count == 6, "six remaining builtin choices in the gallery");
            // For each thumbnail: clicking it only previews, Use applies and persists it, and
            // Delete on the now-active built-in must change nothing.
            for (int index = 0; index < thumbnails.Length; index++) {
                string before = config.Appearance;
                thumbnails[index].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Expect(names.SelectedIndex == index && before == config.Appearance && !delete.IsEnabled, "choosing an inactive builtin previews it without deletion");
                use.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Expect(config.Appearance == ((AppearanceChoice)names.SelectedItem).Entry.Id && new Config(settings).Appearance == config.Appearance, "gallery applies and persists each builtin");
                delete.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Expect(config.Appearance == new Config(settings).Appearance && catalog.Entries().Count == 0, "active builtin remains protected");
            }
            SelfTest.Snap((FrameworkElement)appearanceWindow.Content, 350, 612, Path.Combine(directory, "appearance-gallery.png"));
            appearanceWindow.Close();
            PetSettings settingsWindow = new PetSettings(pet, config, startup);
            StackPanel settingsRoot = (StackPanel)((ScrollViewer)settingsWindow.Content).Content;
            // Finds the first bordered group whose first child is a DockPanel containing a
            // StackPanel, which is where the click-effect row sits.
            StackPanel clickGroup = settingsRoot.Children.OfType<Border>().Select(b => b.Child as StackPanel).First(panel => panel != null && panel.Children[0] is DockPanel && (panel.Children[0] as DockPanel).Children.OfType<StackPanel>().Any());
            StackPanel clickRow = (StackPanel)(clickGroup.Children[0] as DockPanel).Children.OfType<StackPanel>().Single();
            DockPanel clickControls = (DockPanel)clickRow.Children.OfType<DockPanel>().Single();
            ComboBox effects = clickControls.Children.OfType<ComboBox>().Single();
            Button testEffect = clickControls.Children.OfType<Button>().Single();
            // Setting SelectedIndex from ClickEffects.Ids assumes the picker lists the effects in
            // Ids order.
            effects.SelectedIndex = Array.IndexOf(ClickEffects.Ids, "none"); Expect(!testEffect.IsEnabled && config.ClickEffect == "none", "off disables preview");
            effects.SelectedIndex = Array.IndexOf(ClickEffects.Ids, "bubbles"); Expect(testEffect.IsEnabled && config.ClickEffect == "bubbles", "picker updates effect");
            // The Focus scene acts as do-not-disturb and disables the preview button; returning to
            // None must re-enable it.
            pet.SetScene(SceneKind.Focus, config.Scene, false); Expect(!testEffect.IsEnabled, "DND disables preview"); pet.SetScene(SceneKind.None, config.Scene, false); Expect(testEffect.IsEnabled, "preview returns after DND");
            testEffect.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            settingsWindow.Close(); Expect(new Config(settings).ClickEffect == "bubbles", "closing settings persists chosen effect");
            // All seven ids, including random and none, must survive a save and reload.
            foreach (string id in ClickEffects.Ids) { config.ClickEffect = id; Expect(config.TrySave() && new Config(settings).ClickEffect == id, "effect selection roundtrip: " + id); }
            // Overwrites the file with unknown values; Config must fall back to hearts and
            // builtin:fox.
            File.WriteAllText(settings, "clickEffect=invalid\nappearance=builtin:missing"); Config validation = new Config(settings);
            Expect(validation.ClickEffect == "hearts" && validation.Appearance == "builtin:fox", "invalid new settings fall back safely");
            StackPanel previews = new StackPanel { Orientation = Orientation.Horizontal, Background = Theme.Lavender };
            System.Collections.Generic.List<ClickEffects> previewers = new System.Collections.Generic.List<ClickEffects>();
            // The first five ids are the concrete effects. The avatar is each tile's first child,
            // so the effect layer becomes child 1, which the check below relies on.
            foreach (string id in ClickEffects.Ids.Take(5)) {
                Canvas tile = new Canvas { Width = 218, Height = 246 };
                Image avatar = new Image { Width = 146, Height = 180, Source = pet.DisplayedAppearance };
                Canvas.SetLeft(avatar, 36); Canvas.SetTop(avatar, 55); tile.Children.Add(avatar);
                previews.Children.Add(tile);
                ClickEffects previewer = new ClickEffects(tile, 145); previewer.Play(id, false); previewers.Add(previewer);
            }
            // A nested dispatcher frame pumps for about 355 ms so layout and animations advance
            // before the snapshot; the one-shot timer ends the frame.
            DispatcherFrame previewFrame = new DispatcherFrame();
            DispatcherTimer previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(355) };
            previewTimer.Tick += (_, __) => { previewTimer.Stop(); previewFrame.Continue = false; };
            previewTimer.Start();
            Dispatcher.PushFrame(previewFrame);
            SelfTest.Snap(previews, 1090, 246, Path.Combine(directory, "click-preview.png"));
            foreach (Canvas container in previews.Children.OfType<Canvas>()) {
                Canvas effectLayer = (Canvas)container.Children[1];
                Expect(!effectLayer.IsHitTestVisible && effectLayer.Children.OfType<System.Windows.Shapes.Path>().Any(shape => shape.Opacity > 0 && shape.ActualWidth > 0), "a running effect renders visible, non-interactive particles");
            }
            foreach (ClickEffects clickEffects in previewers) clickEffects.Stop();
            // The host starts empty, so the effect layer is its child 0.
            Canvas poolHost = new Canvas { Width = 218, Height = 110 };
            ClickEffects pool = new ClickEffects(poolHost, 60);
            System.Windows.Shapes.Path[] shapes = ((Canvas)poolHost.Children[0]).Children.OfType<System.Windows.Shapes.Path>().ToArray();
            foreach (string id in ClickEffects.Ids) {
                pool.Play(id, false);
                Point[] origins = shapes.Select(shape => new Point(Canvas.GetLeft(shape), Canvas.GetTop(shape))).ToArray();
                pool.Play(id, false);
                // Two plays in a row must move at least 5 of the 8 paths by more than 2 px. "none"
                // never repositions, so it is skipped.
                if (id != "none") Expect(shapes.Where((shape, index) => (new Point(Canvas.GetLeft(shape), Canvas.GetTop(shape)) - origins[index]).Length > 2).Count() >= 5, "each new burst scatters multiple origins: " + id);
                // Twenty rapid plays must still leave one layer holding exactly eight paths.
                for (int clickCount = 0; clickCount < 20; clickCount++) pool.Play(id, false);
                Expect(poolHost.Children.Count == 1 && ((Canvas)poolHost.Children[0]).Children.Count == 8, "rapid clicks reuse a bounded particle pool");
                Expect(pool.ActiveCount == (id == "none" ? 0 : 8), "effect off and on respected");
            }
            pool.Play("stars", true); Expect(pool.ActiveCount == 3, "reduced mode limits particle count");
            // previousRandom starts null, so the first trial always passes; each later pick must
            // differ from the one before.
            string previousRandom = null; for (int trial = 0; trial < 30; trial++) { pool.Play("random", false); Expect(previousRandom != pool.LastEffect, "random effect avoids immediate repeats"); previousRandom = pool.LastEffect; }
            pool.Stop(); Expect(pool.ActiveCount == 0, "effect pool can be silenced immediately");
            // The private field is looked up by name, so renaming it in Pet breaks this step.
            FieldInfo privateEffects = typeof(Pet).GetField("clickEffects", BindingFlags.Instance | BindingFlags.NonPublic);
            ClickEffects wired = (ClickEffects)privateEffects.GetValue(pet);
            config.ClickEffect = "petals"; pet.PetMe(); Expect(wired.LastEffect == "petals" && wired.ActiveCount > 0, "ordinary click uses selected effect");
            // Entering Focus must stop the effect that is already running, not just block new
            // ones.
            pet.SetScene(SceneKind.Focus, new SceneOptions(), false); Expect(wired.ActiveCount == 0, "DND immediately stops decorative effects");
            pet.PetMe(); Expect(wired.ActiveCount == 0, "DND suppresses subsequent clicks");
            // With effects set to none, petting must still go through and leave no particles.
            pet.SetScene(SceneKind.None, new SceneOptions(), false); config.ClickEffect = "none"; pet.PetMe(); Expect(wired.ActiveCount == 0, "disabled visuals preserve ordinary click path");
            pet.Close();
        }
    }
}
