/*
 * Runs an end-to-end check of photo appearances inside a scratch root folder and throws
 * InvalidOperationException at the first expectation that fails. It writes image fixtures, imports
 * them into an AppearanceCatalog, and drives the AppearanceSettings window by raising Click events
 * on its buttons. The confirm callback and the message sink are closures that count confirmations
 * and record reminder keys. The steps must run in order: the settings file must not exist until a
 * photo is applied, later deletions depend on earlier imports, and the relaunch checks reread the
 * same settings file and catalog folder that earlier steps wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace MiriTro {
internal static class AppearanceSelfTest {
  /// <summary>
  /// Every check goes through here, so the run stops at the first failure and reports the given
  /// reason as the message.
  /// </summary>
  static void Expect(bool value, string reason) { if (!value) throw new InvalidOperationException(reason); }
  /// <summary>
  /// Writes a width-by-height Bgra32 image with the given encoder and optional metadata, and
  /// replaces any file already at path.
  /// </summary>
  static void Fixture(string path, int width, int height, BitmapEncoder encoder, BitmapMetadata metadata) {
    var pixels = new byte[width * height * 4];
    // Every pixel gets the same opaque colour. The first pixel's alpha is then lowered to 32, so a
    // later step can check that partial transparency survives import.
    for (var i = 0; i < pixels.Length; i += 4) { pixels[i] = 96; pixels[i + 1] = 70; pixels[i + 2] = 180; pixels[i + 3] = 255; }
    pixels[3] = 32;
    // The 180 by 72 DPI is neither square nor 96, which makes the catalog's DPI normalization
    // visible after import.
    var source = BitmapSource.Create(width, height, 180, 72, PixelFormats.Bgra32, null, pixels, width * 4);
    encoder.Frames.Add(BitmapFrame.Create(source, null, metadata, null));
    using (var stream = File.Create(path)) encoder.Save(stream);
  }
  /// <summary>
  /// Passes only when Import throws AppearanceError with exactly this key. Any other exception type
  /// propagates, and a successful import fails the run.
  /// </summary>
  static void Reject(AppearanceCatalog catalog, string file, string key) {
    try { catalog.Import(file); } catch (AppearanceError e) { Expect(e.Key == key, "import error: " + e.Key + " (expected " + key + ")"); return; }
    throw new InvalidOperationException("invalid photo accepted");
  }
  /// <summary>
  /// Passes only when Delete refuses with the expected AppearanceError key. A deletion that goes
  /// through fails the run.
  /// </summary>
  static void RejectDelete(AppearanceCatalog catalog, string id, string active, string key) {
    try { catalog.Delete(id, active); } catch (AppearanceError e) { Expect(e.Key == key, "delete protection: " + e.Key); return; }
    throw new InvalidOperationException("protected photo accepted for deletion");
  }
  static void Select(ComboBox choices, string id) {
    // Single throws unless the id is listed exactly once, so selecting an entry that was removed
    // fails loudly.
    choices.SelectedItem = choices.Items.OfType<AppearanceChoice>().Single(choice => choice.Entry.Id == id);
  }
  /// <summary>
  /// The combo box must display Label, and exactly one choice's Label may differ from its entry
  /// name. That choice must belong to activeId. For example, before any Use click only builtin:fox
  /// carries the badge, even while another item is selected.
  /// </summary>
  static void CheckBadge(ComboBox choices, string activeId) {
    var items = choices.Items.OfType<AppearanceChoice>().ToArray();
    Expect(choices.DisplayMemberPath == "Label" && items.Count(choice => choice.Label != choice.Entry.Name) == 1, "one visible active badge");
    foreach (var item in items) {
      var expected = item.Entry.Id == activeId
        ? string.Format(AppearanceText.Get("ActiveChoice"), item.Entry.Name)
        : item.Entry.Name;
      Expect(item.Label == expected, "active badge belongs to applied portrait, not the preview selection");
    }
  }
  internal static void Run(string root, Startup startup) {
    Directory.CreateDirectory(root);
    var settings = Path.Combine(root, "settings.txt");
    // Volume 0 and Topmost false are set only in memory. The relaunch check can then show whether
    // they were saved together with the appearance.
    var config = new Config(settings) { Volume = 0, Topmost = false };
    var catalog = new AppearanceCatalog(config.AppearanceDirectory);
    var png = Path.Combine(root, "样例-透明.png");
    var jpg = Path.Combine(root, "样例-竖拍.jpg");
    // The trailing dots and spaces in this name are expected to produce the entry name wide.
    var wide = Path.Combine(root, "wide. ..png");
    Fixture(png, 96, 48, new PngBitmapEncoder(), null);
    var metadata = new BitmapMetadata("jpg");
    // Sets the EXIF orientation tag, so the stored 80x40 pixels are expected to load rotated to
    // 40x80.
    metadata.SetQuery("/app1/ifd/{ushort=274}", (ushort)6);
    Fixture(jpg, 80, 40, new JpegBitmapEncoder(), metadata);
    // A 2048x512 image is over the 1024 cap and is expected to come back as 1024x256, keeping the
    // 4:1 ratio.
    Fixture(wide, 2048, 512, new PngBitmapEncoder(), null);
    // Snapshot of the source bytes, used to prove that import copies the file and does not rewrite
    // it.
    var original = File.ReadAllBytes(png);
    // The catalog folder must not exist before the first import.
    Expect(catalog.Entries().Count == 0, "no photo folder created until importing");
    var pet = new Pet(config, startup, false);
    var builtIn = pet.DisplayedAppearance;
    // Creates the native window without showing it. The position and size read next are the
    // baseline for the final layout check.
    new WindowInteropHelper(pet).EnsureHandle();
    var x = pet.Left; var y = pet.Top; var w = pet.Width; var h = pet.Height;
    AppearanceEntry selected = catalog.Import(png);
    var second = catalog.Import(jpg);
    var third = catalog.Import(wide);
    Expect(config.Appearance == "builtin:fox" && ReferenceEquals(builtIn, pet.DisplayedAppearance) && !File.Exists(settings),
           "import alone does not change active portrait or create settings");
    Expect(original.SequenceEqual(File.ReadAllBytes(png)), "original PNG unchanged");
    var stored = catalog.TryLoad(selected.Id);
    // The 96x48 size is kept, and DPI becomes 96 although the fixture was saved at 180x72.
    Expect(stored != null && stored.PixelWidth == 96 && stored.PixelHeight == 48 && stored.DpiX == 96 && stored.DpiY == 96,
           "PNG aspect and normalized DPI");
    var pixel = new byte[4];
    // Reads only the first pixel, which is the one given alpha 32.
    stored.CopyPixels(new Int32Rect(0, 0, 1, 1), pixel, 4, 0);
    Expect(pixel[3] == 32, "transparent PNG alpha preserved");
    var upright = catalog.TryLoad(second.Id);
    Expect(upright != null && upright.PixelWidth == 40 && upright.PixelHeight == 80, "JPEG rotates upright from EXIF");
    var capped = catalog.TryLoad(third.Id);
    Expect(third.Name == "wide" && capped != null && capped.PixelWidth == 1024 && capped.PixelHeight == 256,
           "safe filename and copy capped at 1024 pixels without changing aspect ratio");

    var broken = Path.Combine(root, "broken.png"); var large = Path.Combine(root, "big.png");
    // Nine bytes that Import is expected to reject with BadImage.
    File.WriteAllBytes(broken, new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0 });
    using (var stream = File.Create(large))
      stream.SetLength(26 * 1024 * 1024 + 1);
    Reject(catalog, broken, "BadImage"); Reject(catalog, large, "FileTooLarge");
    Expect(catalog.Entries().Count == 3 && !AppearanceCatalog.IsId("..\\original") && !AppearanceCatalog.IsId(selected.Id + "/x"), "invalid imports do not appear; IDs cannot escape the folder");

    var confirmed = false;
    var confirms = 0;
    var messages = new List<string>();
    // confirmed starts false, so the first confirmed delete acts as a cancel. The callback also
    // asserts that it names the selected entry.
    var openedBuiltIn = new AppearanceSettings(pet, config, catalog, name => {
      Expect(name == selected.Name, "confirmation names the selected copy");
      confirms++;
      return confirmed;
    }, messages.Add);
    // These casts depend on the window's layout: a ScrollViewer holding a StackPanel with one
    // ComboBox and one DockPanel of buttons.
    var builtInContent = (StackPanel)((ScrollViewer)openedBuiltIn.Content).Content;
    var builtInChoices = builtInContent.Children.OfType<ComboBox>().Single();
    var builtInRow = builtInContent.Children.OfType<DockPanel>().Single();
    var builtInUse = builtInRow.Children.OfType<Button>().Single(button => Equals(button.Content, AppearanceText.Get("Use")));
    var builtInDelete = builtInRow.Children.OfType<Button>().Single(button => Equals(button.Content, AppearanceText.Get("Delete")));
    CheckBadge(builtInChoices, "builtin:fox");
    // The buttons stay enabled even when their action has nothing to do, so a click shows a
    // reminder instead of being ignored.
    Expect(builtInUse.IsEnabled && builtInDelete.IsEnabled, "active built-in art buttons are clickable for feedback");
    builtInUse.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    builtInDelete.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    // The keys must arrive in click order, Use then Delete, and neither click may ask for
    // confirmation.
    Expect(messages.SequenceEqual(new[] { "AlreadyInUse", "DeleteBuiltIn" }) && ReferenceEquals(builtIn, pet.DisplayedAppearance) && !File.Exists(settings) && confirms == 0,
           "built-in reminders do not touch the display, settings or files");
    messages.Clear();
    // An empty id and a path-like id are both treated as the built-in art.
    RejectDelete(catalog, "", config.Appearance, "DeleteBuiltIn");
    RejectDelete(catalog, "..\\original", config.Appearance, "DeleteBuiltIn");
    // Selecting an entry only previews it. The badge and the pet's art stay on builtin:fox until
    // Use is clicked.
    Select(builtInChoices, selected.Id);
    CheckBadge(builtInChoices, "builtin:fox");
    Expect(builtInUse.IsEnabled && builtInDelete.IsEnabled && ReferenceEquals(builtIn, pet.DisplayedAppearance),
           "preview enables the actions but doesn't immediately replace desktop art");
    SelfTest.Snap(builtInContent, 371, 370, Path.Combine(root, "appearance-render.png"));
    builtInUse.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    // A width of 96 tells the imported PNG apart from the built-in art.
    Expect(config.Appearance == selected.Id && ((BitmapSource)pet.DisplayedAppearance).PixelWidth == 96, "use action applies selected photo");
    CheckBadge(builtInChoices, selected.Id);
    SelfTest.Snap(builtInContent, 371, 370, Path.Combine(root, "appearance-active-render.png"));
    Expect(builtInUse.IsEnabled && builtInDelete.IsEnabled, "active imported photo buttons are clickable for feedback");
    var customised = pet.DisplayedAppearance;
    // A file at the settings path plus .tmp holds known text. If that text is unchanged
    // afterwards, the repeated actions wrote nothing there.
    var guard = settings + ".tmp";
    File.WriteAllText(guard, "unchanged");
    builtInUse.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    builtInDelete.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    // The upper-case form of the id is still refused as the active photo, so ids match regardless
    // of case.
    RejectDelete(catalog, selected.Id.ToUpperInvariant(), config.Appearance, "DeleteActive");
    Expect(messages.SequenceEqual(new[] { "AlreadyInUse", "DeleteActive" }) && confirms == 0 &&
           catalog.TryLoad(selected.Id) != null && ReferenceEquals(customised, pet.DisplayedAppearance) && File.ReadAllText(guard) == "unchanged",
           "active actions issue distinct reminders without confirming, applying, saving or deleting");
    File.Delete(guard);
    messages.Clear();
    // Importing the same PNG again creates a separate entry with its own id, stored as id.png in
    // the appearance folder.
    var duplicate = catalog.Import(png);
    var duplicateFile = Path.Combine(config.AppearanceDirectory, duplicate.Id + ".png");
    // Closing the first window means the next one has to restore its selection from config.
    openedBuiltIn.Close();

    var opened = new AppearanceSettings(pet, config, catalog, name => {
      Expect(name == duplicate.Name, "confirmation names the selected copy");
      confirms++;
      return confirmed;
    }, messages.Add);
    var content = (StackPanel)((ScrollViewer)opened.Content).Content;
    var combo = content.Children.OfType<ComboBox>().Single();
    var row = content.Children.OfType<DockPanel>().Single();
    var delete = row.Children.OfType<Button>().Single(button => Equals(button.Content, AppearanceText.Get("Delete")));
    Expect(delete.IsEnabled && ((AppearanceChoice)combo.SelectedItem).Entry.Id == selected.Id, "reopened form offers feedback for the saved current photo");
    CheckBadge(combo, selected.Id);
    Select(combo, duplicate.Id);
    // confirmed is false, so the callback declines and nothing is deleted.
    delete.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    Expect(confirms == 1 && File.Exists(duplicateFile) && ((AppearanceChoice)combo.SelectedItem).Entry.Id == duplicate.Id,
           "cancel leaves the local copy and selection in place");
    confirmed = true;
    // An open handle that shares only reading makes the delete fail. The form must show
    // DeleteError and keep the entry.
    using (var locked = new FileStream(duplicateFile, FileMode.Open, FileAccess.Read, FileShare.Read)) {
      delete.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
      Expect(confirms == 2 && File.Exists(duplicateFile) && ((AppearanceChoice)combo.SelectedItem).Entry.Id == duplicate.Id &&
             content.Children.OfType<TextBlock>().Any(block => block.Text == AppearanceText.Get("DeleteError")),
             "locked file reports error and remains in the list");
    }
    // The copy is overwritten with text so it can no longer be decoded. Selecting another entry
    // and then this one again makes the form re-evaluate it.
    File.WriteAllText(duplicateFile, "broken copy");
    Select(combo, second.Id);
    Select(combo, duplicate.Id);
    Expect(delete.IsEnabled, "an unused broken copy can be removed");
    var appliedBeforeDelete = pet.DisplayedAppearance;
    delete.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    // The count returns to 3 because the duplicate was the fourth entry.
    Expect(confirms == 3 && !File.Exists(duplicateFile) && catalog.Entries().Count == 3 &&
           !combo.Items.OfType<AppearanceChoice>().Any(choice => choice.Entry.Id == duplicate.Id),
           "confirmed deletion removes only the selected entry from disk and the list");
    CheckBadge(combo, selected.Id);
    Expect(original.SequenceEqual(File.ReadAllBytes(png)) && config.Appearance == selected.Id &&
           new Config(settings).Appearance == selected.Id && ReferenceEquals(appliedBeforeDelete, pet.DisplayedAppearance),
           "deletion leaves original file, current art and saved selection intact");
    // Only DeleteActive is recorded, which shows that the combo box selects the active photo again
    // after the duplicate is removed.
    delete.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    Expect(messages.SequenceEqual(new[] { "DeleteActive" }) && confirms == 3 && catalog.TryLoad(selected.Id) != null,
           "current photo remains protected when selected again after deletion");
    Expect(pet.Left == x && pet.Top == y && pet.Width == w && pet.Height == h && !pet.Topmost,
           "switch changes image only, not size, location or topmost");
    pet.PetMe();
    opened.Close();
    // With the source PNG gone, the relaunched pet can load only from the catalog copy.
    File.Delete(png);
    var reopened = new Config(settings);
    var reopenedPet = new Pet(reopened, startup, false);
    Expect(reopened.Appearance == selected.Id && ((BitmapSource)reopenedPet.DisplayedAppearance).PixelWidth == 96 &&
           reopened.Volume == 0 && !reopened.Topmost, "selection and prior settings survive relaunch");
    // UseAppearance returns null on success and an error key otherwise. A width of 560 identifies
    // the built-in art.
    Expect(reopenedPet.UseAppearance("builtin:fox") == null && ((BitmapSource)reopenedPet.DisplayedAppearance).PixelWidth == 560, "use built-in art again");
    Expect(new Config(settings).Appearance == "builtin:fox" && catalog.Entries().Count == 3, "switch back keeps the imports available");
    Expect(reopenedPet.UseAppearance(selected.Id) == null, "reselect local copy");
    var current = reopenedPet.DisplayedAppearance;
    var brokenCopy = Path.Combine(config.AppearanceDirectory, selected.Id + ".png");
    File.WriteAllText(brokenCopy, "corrupt local copy");
    // A corrupt active copy makes reselection return Unavailable and leaves the current display
    // unchanged.
    Expect(reopenedPet.UseAppearance(selected.Id) == "Unavailable" && ReferenceEquals(current, reopenedPet.DisplayedAppearance),
           "unreadable selection leaves current display intact");
    var badConfig = new Config(settings);
    var brokenStart = new Pet(badConfig, startup, false);
    // At startup an unreadable saved photo resets the config in memory to builtin:fox.
    Expect(badConfig.Appearance == "builtin:fox" && ((BitmapSource)brokenStart.DisplayedAppearance).PixelWidth == 560,
           "corrupt saved photo falls back on launch");
    brokenStart.Close();
    File.Delete(brokenCopy);
    var missing = new Pet(new Config(settings), startup, false);
    Expect(((BitmapSource)missing.DisplayedAppearance).PixelWidth == 560, "missing saved photo falls back on launch");
    missing.Close();
    // The .tmp file beside the settings is made read-only so that saving is expected to fail with
    // SaveError. The finally block clears the attribute so the file can be deleted even when the
    // check fails.
    File.WriteAllText(guard, "test write access failure");
    File.SetAttributes(guard, FileAttributes.ReadOnly);
    try {
      Expect(reopenedPet.UseAppearance(second.Id) == "SaveError" && reopened.Appearance == selected.Id &&
             ReferenceEquals(current, reopenedPet.DisplayedAppearance), "failed save rolls back selection and display");
    } finally { File.SetAttributes(guard, FileAttributes.Normal); File.Delete(guard); }
    reopenedPet.Close(); pet.Close();
  }
}
}
