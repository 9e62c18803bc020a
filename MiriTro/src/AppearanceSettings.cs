/*
 * Shows a settings window where the user previews a look, picks it, imports an image, applies it,
 * or deletes an imported look. Reload fills the combo box with built-in entries and then catalog
 * entries, and selects one. ShowPreview then loads the picture, colours the built-in tiles and
 * sets canUse. UpdateCurrent reads canUse to enable or disable the buttons. Every action routes
 * its outcome through Notice, which shows a localized status string in one shared text line.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;

namespace MiriTro
{
    internal sealed class AppearanceSettings : Window
    {
        private readonly Pet pet;
        private readonly Config config;
        private readonly AppearanceCatalog catalog;
        /// <summary>
        /// Items are AppearanceChoice objects, and the box shows each one's Label property.
        /// </summary>
        private readonly ComboBox choices = new ComboBox { DisplayMemberPath = "Label", MinHeight = 30 };
        private readonly Image preview = new Image { Stretch = Stretch.Uniform, IsHitTestVisible = false };
        private readonly TextBlock current;
        private readonly TextBlock status;
        /// <summary>
        /// Holds one tile per built-in entry only, keyed without regard to case, so ShowPreview can
        /// highlight the tile that matches the selection.
        /// </summary>
        private readonly Dictionary<string, Button> thumbnails = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        private readonly Button use;
        private readonly Button delete;
        /// <summary>
        /// Both delegates fall back to message boxes when the caller passes null, so tests or hosts
        /// can replace the dialogs.
        /// </summary>
        private readonly Func<string, bool> confirmDeletion;
        private readonly Action<string> remind;
        /// <summary>
        /// True only while Reload rebuilds the list, so the SelectionChanged handler ignores the
        /// selection changes that the rebuild itself causes.
        /// </summary>
        private bool refreshing;
        /// <summary>
        /// Set by ShowPreview to whether the selected entry produced an image; the Use button and
        /// its click handler depend on it.
        /// </summary>
        private bool canUse;

        /// <summary>
        /// Null when nothing is selected or the item is not an AppearanceChoice.
        /// </summary>
        private AppearanceEntry SelectedEntry
        {
            get
            {
                AppearanceChoice choice = choices.SelectedItem as AppearanceChoice;
                return choice == null ? null : choice.Entry;
            }
        }

        private bool IsActiveAppearance(string id)
        {
            // Compares against the configured id without regard to case, matching how the tiles
            // and the list are matched.
            return string.Equals(id, config.Appearance, StringComparison.OrdinalIgnoreCase);
        }

        internal AppearanceSettings(Pet pet, Config config, AppearanceCatalog catalog)
            : this(pet, config, catalog, null)
        {
        }

        internal AppearanceSettings(Pet pet, Config config, AppearanceCatalog catalog, Func<string, bool> confirmDeletion)
            : this(pet, config, catalog, confirmDeletion, null)
        {
        }

        internal AppearanceSettings(Pet pet, Config config, AppearanceCatalog catalog, Func<string, bool> confirmDeletion,
            Action<string> remind)
        {
            this.pet = pet;
            this.config = config;
            this.catalog = catalog;
            // A null delegate is replaced by the instance method, so later code can call these
            // without null checks.
            this.confirmDeletion = confirmDeletion ?? ConfirmDeletion;
            this.remind = remind ?? ShowReminder;
            Title = AppearanceText.Get("Title");
            Icon = Branding.Image;
            Width = 371;
            // Keeps the window 24 pixels shorter than the work area but never under 280; for
            // example, a 1040 high work area gives 1016.
            MaxHeight = Math.Max(280, SystemParameters.WorkArea.Height - 24);
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            // The height follows the content up to MaxHeight; beyond that the ScrollViewer scrolls
            // vertically.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Topmost = true;
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI");
            FontSize = 13;
            Background = Theme.Cream;
            Foreground = Theme.Ink;
            StackPanel root = new StackPanel { Margin = new Thickness(16) };
            Content = new ScrollViewer
            {
                Background = Theme.Cream, Content = root,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            root.Children.Add(Theme.Text(AppearanceText.Get("Heading"), 19, Theme.Ink, true));
            TextBlock intro = Theme.Text(AppearanceText.Get("Intro"), 12, Theme.Sub, false);
            intro.TextWrapping = TextWrapping.Wrap;
            intro.Margin = new Thickness(0, 4, 0, 10);
            root.Children.Add(intro);
            Border previewFrame = new Border
            {
                Child = preview, Height = 112, Background = Theme.Lavender,
                BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 0, 10)
            };
            System.Windows.Automation.AutomationProperties.SetName(preview, AppearanceText.Get("Preview"));
            root.Children.Add(previewFrame);
            current = Theme.Text(string.Empty, 12, Theme.Accent, true);
            current.TextTrimming = TextTrimming.CharacterEllipsis;
            current.Margin = new Thickness(0, 0, 0, 6);
            root.Children.Add(current);
            System.Windows.Automation.AutomationProperties.SetName(choices, AppearanceText.Get("List"));
            root.Children.Add(choices);
            TextBlock galleryTitle = Theme.Text(AppearanceText.Get("GalleryTitle"), 12, Theme.Sub, true);
            galleryTitle.Margin = new Thickness(0, 11, 0, 0);
            root.Children.Add(galleryTitle);
            UniformGrid gallery = new UniformGrid { Columns = 3, Margin = new Thickness(-3, 4, -3, 0) };
            foreach (AppearanceEntry entry in BuiltInAppearances.Entries())
            {
                // The click handler below captures this id to find the matching list item later.
                string id = entry.Id;
                StackPanel content = new StackPanel();
                Image image = new Image
                {
                    Source = catalog.TryLoad(id), Height = 66, Stretch = Stretch.Uniform,
                    Margin = new Thickness(0, 3, 0, 4)
                };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                content.Children.Add(image);
                TextBlock name = Theme.Text(entry.Name, 12, Theme.Ink, true);
                name.TextAlignment = TextAlignment.Center;
                content.Children.Add(name);
                Button choice = PetSettings.Button(entry.Name, Brushes.White, Theme.Ink, 0);
                choice.Content = content;
                choice.Margin = new Thickness(3);
                choice.Padding = new Thickness(3, 4, 3, 6);
                choice.ToolTip = AppearanceText.Get("BuiltInHint");
                System.Windows.Automation.AutomationProperties.SetName(choice, entry.Name);
                // Selecting the matching item raises SelectionChanged, which updates the preview;
                // if no item matches, the click does nothing.
                choice.Click += (_s, _e) =>
                {
                    foreach (object item in choices.Items)
                    {
                        AppearanceChoice match = item as AppearanceChoice;
                        if (match != null && match.Entry.Id == id)
                        {
                            choices.SelectedItem = match;
                            break;
                        }
                    }
                };
                // Dictionary.Add throws when two built-in ids differ only by case or repeat.
                thumbnails.Add(id, choice);
                gallery.Children.Add(choice);
            }
            root.Children.Add(gallery);
            status = Theme.Text(string.Empty, 12, Theme.Sub, false);
            status.TextWrapping = TextWrapping.Wrap;
            status.MinHeight = 20;
            status.Margin = new Thickness(0, 7, 0, 5);
            root.Children.Add(status);
            DockPanel row = new DockPanel();
            root.Children.Add(row);
            Button import = PetSettings.Button(AppearanceText.Get("Import"), Theme.Lavender, Theme.Accent, 80);
            import.Margin = new Thickness(0, 0, 6, 0);
            row.Children.Add(import);
            use = PetSettings.Button(AppearanceText.Get("Use"), Theme.Accent, Brushes.White, 81);
            use.Margin = new Thickness(0, 0, 6, 0);
            row.Children.Add(use);
            delete = PetSettings.Button(AppearanceText.Get("Delete"), Theme.B("#FBEAF0"), Theme.B("#825475"), 57);
            row.Children.Add(delete);
            // Keeps the block reason readable while Delete is disabled.
            ToolTipService.SetShowOnDisabled(delete, true);
            Button close = PetSettings.Button(AppearanceText.Get("Close"), Theme.Lavender, Theme.Accent, 63);
            close.HorizontalAlignment = HorizontalAlignment.Right;
            row.Children.Add(close);
            choices.SelectionChanged += (_s, _e) =>
            {
                // Selection changes made by Reload are skipped, because Reload calls ShowPreview
                // itself.
                if (refreshing)
                {
                    return;
                }
                Notice(null);
                ShowPreview();
            };
            import.Click += (_s, _e) => Import();
            // The active check comes before canUse, because UpdateCurrent keeps Use enabled for
            // the active look so this reminder can appear even when its image failed to load.
            use.Click += (_s, _e) =>
            {
                AppearanceEntry entry = SelectedEntry;
                if (entry == null)
                {
                    return;
                }
                if (IsActiveAppearance(entry.Id))
                {
                    this.remind("AlreadyInUse");
                    return;
                }
                if (!canUse)
                {
                    return;
                }
                // A null result means success; any other value is a text key that Notice displays.
                string result = pet.UseAppearance(entry.Id);
                if (result == null)
                {
                    // Rebuilds the list so the active markers move to the new look, keeping it
                    // selected.
                    Reload(entry.Id);
                }
                else if (result == "Unavailable")
                {
                    // Refreshes the preview, which also clears canUse if the image is now gone.
                    ShowPreview();
                }
                Notice(result ?? "Applied");
            };
            delete.Click += (_s, _e) => DeleteSelection();
            close.Click += (_s, _e) => Close();
            PreviewKeyDown += (_s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    e.Handled = true;
                    Close();
                }
            };
            // Opens with the configured look selected.
            Reload(config.Appearance);
        }

        /// <summary>
        /// Rebuilds the list with built-ins first and then the catalog, selects the entry whose id
        /// matches without regard to case, and falls back to index 0 when none matches. For
        /// example, with three built-ins and the second imported entry matching, index becomes 4.
        /// </summary>
        private void Reload(string selected)
        {
            refreshing = true;
            choices.Items.Clear();
            int index = 0;
            string invalid = null;
            foreach (AppearanceEntry entry in BuiltInAppearances.Entries())
            {
                if (string.Equals(entry.Id, selected, StringComparison.OrdinalIgnoreCase))
                {
                    index = choices.Items.Count;
                }
                choices.Items.Add(new AppearanceChoice(entry, IsActiveAppearance(entry.Id)));
            }
            try
            {
                // If enumeration throws, any entries added before the error stay in the list and
                // the error key is kept for display.
                foreach (AppearanceEntry entry in catalog.Entries())
                {
                    if (string.Equals(entry.Id, selected, StringComparison.OrdinalIgnoreCase))
                    {
                        index = choices.Items.Count;
                    }
                    choices.Items.Add(new AppearanceChoice(entry, IsActiveAppearance(entry.Id)));
                }
            }
            catch (AppearanceError problem)
            {
                invalid = problem.Key;
            }
            // Set while refreshing is still true, so the handler stays silent and the explicit
            // ShowPreview below does the work.
            choices.SelectedIndex = index;
            refreshing = false;
            Notice(null);
            ShowPreview();
            // Shown last so the catalog error replaces the default hint or an Unavailable notice
            // from ShowPreview.
            if (invalid != null)
            {
                Notice(invalid);
            }
        }

        private void Notice(string key)
        {
            // A null key restores the default hint text.
            status.Text = AppearanceText.Get(key ?? "DeleteHint");
        }

        private void UpdateCurrent()
        {
            string activeId = config.Appearance;
            current.Text = string.Format(AppearanceText.Get("Current"), AppearanceCatalog.DisplayName(activeId));
            current.ToolTip = current.Text;
            AppearanceEntry entry = SelectedEntry;
            bool selectedActive = entry != null && IsActiveAppearance(entry.Id);
            // Use stays enabled for the active look even without an image, so clicking it gives
            // the already-in-use reminder.
            use.IsEnabled = entry != null && (canUse || selectedActive);
            string reason = AppearanceCatalog.DeleteBlockReason(entry == null ? null : entry.Id, activeId);
            // Delete stays enabled for the active look, so a click explains the block through the
            // reminder; for other blocked entries the button is disabled and the reason shows only
            // in the tooltip.
            delete.IsEnabled = entry != null && (reason == null || selectedActive);
            delete.ToolTip = reason == null ? null : AppearanceText.Get(reason);
        }

        private void ShowPreview()
        {
            AppearanceEntry entry = SelectedEntry;
            // The active look shows what the pet currently displays, not a fresh catalog load.
            ImageSource source = entry == null ? null
                : IsActiveAppearance(entry.Id) ? pet.DisplayedAppearance : catalog.TryLoad(entry.Id);
            preview.Source = source;
            foreach (KeyValuePair<string, Button> tile in thumbnails)
            {
                bool selected = entry != null && string.Equals(tile.Key, entry.Id, StringComparison.OrdinalIgnoreCase);
                tile.Value.Background = selected ? Theme.Lavender : Brushes.White;
                tile.Value.BorderBrush = selected ? Theme.Accent : Theme.Line;
                // Relies on the constructor's tile layout, with the image at child 0 and the name
                // text at child 1.
                TextBlock name = (TextBlock)((StackPanel)tile.Value.Content).Children[1];
                string display = AppearanceCatalog.DisplayName(tile.Key);
                // The active built-in gets a check mark, accent colour and a spoken name so its
                // state is visible and announced.
                name.Text = IsActiveAppearance(tile.Key) ? "✓ " + display : display;
                name.Foreground = IsActiveAppearance(tile.Key) ? Theme.Accent : Theme.Ink;
                System.Windows.Automation.AutomationProperties.SetName(tile.Value, IsActiveAppearance(tile.Key)
                    ? string.Format(AppearanceText.Get("ActiveChoice"), display) : display);
            }
            // Must be set before UpdateCurrent, which reads it.
            canUse = source != null;
            UpdateCurrent();
            // Marks a selected entry whose image could not be loaded.
            if (entry != null && !canUse)
            {
                Notice("Unavailable");
            }
        }

        private void Import()
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = AppearanceText.Get("ImportTitle"), Filter = AppearanceText.Get("Filter"),
                CheckFileExists = true, Multiselect = false
            };
            // Returns with nothing changed when the dialog is cancelled.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            try
            {
                AppearanceEntry imported = catalog.Import(dialog.FileName);
                Reload(imported.Id);
                AppearanceEntry current = SelectedEntry;
                // Reports success only when the new entry ended up selected with a loadable image;
                // otherwise Reload's notice stays.
                if (current != null && current.Id == imported.Id && canUse)
                {
                    Notice("Imported");
                }
            }
            catch (AppearanceError problem)
            {
                // Import failures show their key and leave the list unchanged.
                Notice(problem.Key);
            }
        }

        private bool ConfirmDeletion(string name)
        {
            // No is the default button, so pressing Enter does not delete.
            return MessageBox.Show(this, string.Format(AppearanceText.Get("DeleteConfirm"), name),
                AppearanceText.Get("DeleteTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        private void ShowReminder(string key)
        {
            MessageBox.Show(this, AppearanceText.Get(key), AppearanceText.Get("ReminderTitle"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void DeleteSelection()
        {
            AppearanceEntry entry = SelectedEntry;
            if (entry == null)
            {
                return;
            }
            // Checked again here because Delete is enabled for the active look, which still must
            // not be removed.
            string reason = AppearanceCatalog.DeleteBlockReason(entry.Id, config.Appearance);
            if (reason != null)
            {
                remind(reason);
                return;
            }
            if (!confirmDeletion(entry.Name))
            {
                return;
            }
            try
            {
                // The active id is passed along so the catalog can apply its own refusal; its
                // error key is shown and the list is not reloaded.
                catalog.Delete(entry.Id, config.Appearance);
            }
            catch (AppearanceError problem)
            {
                Notice(problem.Key);
                return;
            }
            // Reselects the active look because the deleted entry no longer exists; the Deleted
            // notice then replaces the hint that Reload set.
            Reload(config.Appearance);
            Notice("Deleted");
        }
    }
}
