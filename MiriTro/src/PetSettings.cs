/*
 * Builds the whole settings window in code inside the constructor. Each control writes straight
 * into the shared Config and calls the matching Pet method, so every change takes effect at once,
 * but it reaches disk only through SaveSettings. Every close path runs SaveSettings, and a failed
 * save keeps the window open. The exit and update paths save first, then set exiting so the
 * Closing handler does not save a second time. The update check and the download run on background
 * tasks and report back through the Dispatcher; checkingUpdate and the shared
 * Program.UpdateInProgress flag stop two checks or two downloads from overlapping.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace MiriTro {
    // 用户设置窗。修改后即时应用并写回配置。
    internal sealed class PetSettings : Window {
        /// <summary>
        /// Handlers change cfg in place and call into pet immediately; nothing here holds a pending
        /// copy of the settings.
        /// </summary>
        readonly Pet pet;
        readonly Config cfg;
        readonly Startup startup;
        /// <summary>
        /// Shows either the login-start status after a toggle or the error text from reading or
        /// changing the startup setting.
        /// </summary>
        readonly TextBlock notice;
        readonly TextBlock companionStatus;
        /// <summary>
        /// Stays collapsed until SaveSettings fails; it then shows the save error, and the next
        /// successful save hides it again.
        /// </summary>
        readonly TextBlock saveStatus;
        /// <summary>
        /// Normally shows UpdateLabel; while a check or download is running it shows a progress
        /// text instead.
        /// </summary>
        readonly TextBlock versionStatus;
        /// <summary>
        /// True while an update check or download started from this window is pending; it is only
        /// read and written on the UI thread, in handlers and Dispatcher callbacks.
        /// </summary>
        bool checkingUpdate;
        /// <summary>
        /// Set just before Close on the exit and update-install paths, which have already saved, so
        /// the Closing handler skips its own save.
        /// </summary>
        bool exiting;

        public PetSettings(Pet pet, Config cfg, Startup startup) {
            this.pet = pet;
            this.cfg = cfg;
            this.startup = startup;
            Title = "桌面陪伴 · 设置";
            Icon = Branding.Image;
            Width = 371;
            // Caps the height that SizeToContent may reach. For a 1040-pixel work area the window
            // can grow to 1016 before the ScrollViewer starts scrolling; the 250 floor keeps a
            // usable height on a very small work area.
            MaxHeight = Math.Max(250, SystemParameters.WorkArea.Height - 24);
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false; Topmost = true;
            UseLayoutRounding = true; SnapsToDevicePixels = true;
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI");
            FontSize = 13; Background = Theme.Cream; Foreground = Theme.Ink;
            var root = new StackPanel { Margin = new Thickness(16, 10, 16, 10) };
            // Horizontal scrolling is disabled so that wrapping hint texts wrap inside the fixed
            // 371-pixel width instead of widening the content.
            Content = new ScrollViewer {
                Background = Theme.Cream, Content = root,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };

            var card = new Border {
                Background = new LinearGradientBrush(Color.FromRgb(235, 228, 253), Color.FromRgb(255, 234, 239), 18),
                BorderBrush = Theme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
                Padding = new Thickness(11, 6, 9, 6), Margin = new Thickness(0, 0, 0, 8)
            };
            var head = new DockPanel { MinHeight = 51 };
            var mark = new Image {
                Source = Branding.Image, Width = 48, Height = 48,
                Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top
            };
            // Children docked to the right are placed outward-in in the order they are added. The
            // logo takes the far right edge, the update button sits to its left, and the title
            // stack is added last, so it fills the remaining space.
            DockPanel.SetDock(mark, Dock.Right);
            head.Children.Add(mark);
            var checkUpdate = Button(DesktopSettingsText.Get("UpdateCheck"), Theme.Lavender, Theme.Accent, 66);
            checkUpdate.Height = 29;
            checkUpdate.Margin = new Thickness(5, 0, 0, 0);
            checkUpdate.VerticalAlignment = VerticalAlignment.Center;
            checkUpdate.Padding = new Thickness(3, 2, 3, 2);
            DockPanel.SetDock(checkUpdate, Dock.Right);
            head.Children.Add(checkUpdate);
            RenderOptions.SetBitmapScalingMode(mark, BitmapScalingMode.HighQuality);
            var title = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            title.Children.Add(Theme.Text("桌面陪伴", 20, Theme.Ink, true));
            // The initial text comes from UpdateLabel; CheckForUpdate overwrites it during a check
            // and restores it afterwards.
            versionStatus = Theme.Text(UpdateLabel(), 11, Theme.Accent, true);
            versionStatus.Margin = new Thickness(0, 1, 0, 0);
            title.Children.Add(versionStatus);
            companionStatus = Theme.Text(DesktopSettingsText.Get(pet.PresentationStatusKey), 11, Theme.Sub, false);
            companionStatus.Margin = new Thickness(0, 0, 0, 0);
            title.Children.Add(companionStatus);
            head.Children.Add(title);
            card.Child = head;
            root.Children.Add(card);
            // The button itself is passed in so CheckForUpdate can disable it while work is
            // pending and enable it again when done.
            checkUpdate.Click += delegate { CheckForUpdate(checkUpdate); };

            var volumeHead = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var value = Theme.Text(cfg.Volume + "%", 13, Theme.Accent, true);
            DockPanel.SetDock(value, Dock.Right);
            volumeHead.Children.Add(value);
            volumeHead.Children.Add(Theme.Text("点击音量", 13, Theme.Ink, true));
            root.Children.Add(volumeHead);
            var volume = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var listen = Button("试听", Theme.Lavender, Theme.Accent, 58);
            listen.ToolTip = DesktopSettingsText.Get("ClickSoundHint");
            listen.Margin = new Thickness(10, 0, 0, 0);
            DockPanel.SetDock(listen, Dock.Right);
            volume.Children.Add(listen);
            // There is no tick snapping, so the value can be fractional. ValueChanged rounds it; a
            // drag to 42.6 stores 43.
            var slider = new Slider {
                Minimum = 0, Maximum = Config.MaxSize, Value = cfg.Volume,
                SmallChange = 1, LargeChange = 10, VerticalAlignment = VerticalAlignment.Center,
                IsMoveToPointEnabled = true
            };
            AutomationProperties.SetName(slider, "点击音量");
            volume.Children.Add(slider);
            root.Children.Add(volume);
            // Each change writes the rounded volume to cfg, updates the percent label and calls
            // pet.Quiet().
            slider.ValueChanged += delegate {
                cfg.Volume = (int)Math.Round(slider.Value);
                value.Text = cfg.Volume + "%";
                pet.Quiet();
            };
            listen.Click += delegate { pet.PreviewSound(); };

            // Kept in a variable because it serves both as the visible heading and as the slider's
            // automation name.
            string fontLabel = DesktopSettingsText.Get("BubbleFont");
            var fontHead = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            root.Children.Add(fontHead);
            var fontValue = Theme.Text(cfg.BubbleFont.ToString(), 13, Theme.Accent, true);
            DockPanel.SetDock(fontValue, Dock.Right);
            fontHead.Children.Add(fontValue);
            fontHead.Children.Add(Theme.Text(fontLabel, 13, Theme.Ink, true));

            var font = new DockPanel { Margin = new Thickness(0, 0, 0, 7) };
            root.Children.Add(font);
            var sample = Theme.Text(DesktopSettingsText.Get("BubbleSample"), cfg.BubbleFont, Theme.Ink, true);
            var fontPreview = new Border {
                Child = sample, MinWidth = 58, Height = 31, Padding = new Thickness(8, 0, 8, 0),
                Margin = new Thickness(10, 0, 0, 0), Background = Theme.Cream,
                BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8)
            };
            sample.VerticalAlignment = VerticalAlignment.Center;
            sample.HorizontalAlignment = HorizontalAlignment.Center;
            DockPanel.SetDock(fontPreview, Dock.Right);
            font.Children.Add(fontPreview);
            // Snaps to whole ticks between 15 and 25. The handler still rounds the value and
            // passes it through Config.ClampBubbleFont before storing it.
            var fontSlider = new Slider {
                Minimum = Config.MinBubbleFont, Maximum = Config.MaxBubbleFont, Value = cfg.BubbleFont,
                SmallChange = 1, LargeChange = 2, TickFrequency = 1,
                IsSnapToTickEnabled = true, IsMoveToPointEnabled = true,
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(fontSlider, fontLabel);
            font.Children.Add(fontSlider);
            // The sample text and the pet both read the stored cfg value, so the preview always
            // matches what ApplyBubbleFont receives.
            fontSlider.ValueChanged += delegate {
                cfg.BubbleFont = Config.ClampBubbleFont((int)Math.Round(fontSlider.Value));
                fontValue.Text = cfg.BubbleFont.ToString();
                sample.FontSize = cfg.BubbleFont;
                pet.ApplyBubbleFont();
            };

            var effectCard = new Border {
                Background = Brushes.White, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(9, 6, 9, 6),
                Margin = new Thickness(0, 0, 0, 7)
            };
            var effectPanel = new StackPanel();
            effectCard.Child = effectPanel;
            root.Children.Add(effectCard);
            var effectHead = new DockPanel();
            effectPanel.Children.Add(effectHead);
            var effectText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            effectText.Children.Add(Theme.Text(DesktopSettingsText.Get("EffectHeading"), 13, Theme.Ink, true));
            var effectControls = new DockPanel { Margin = new Thickness(0, 2, 0, 0) };
            effectText.Children.Add(effectControls);
            var effectPreview = Button(DesktopSettingsText.Get("EffectPreview"), Theme.Lavender, Theme.Accent, 58);
            effectPreview.Margin = new Thickness(9, 0, 0, 0);
            DockPanel.SetDock(effectPreview, Dock.Right);
            effectControls.Children.Add(effectPreview);
            var effectChoice = new ComboBox {
                MinWidth = 84, MinHeight = 31, DisplayMemberPath = "Label",
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Items are added in the same order as ClickEffects.Ids, so a combo index equals an
            // index into Ids. If cfg.ClickEffect is not in Ids, IndexOf returns -1 and nothing is
            // selected.
            foreach (string id in ClickEffects.Ids) effectChoice.Items.Add(new ClickEffectChoice(id));
            // The selection is set before SelectionChanged is subscribed below, so opening the
            // window neither plays an effect nor rewrites cfg.ClickEffect.
            effectChoice.SelectedIndex = Array.IndexOf(ClickEffects.Ids, cfg.ClickEffect);
            effectControls.Children.Add(effectChoice);
            AutomationProperties.SetName(effectChoice, DesktopSettingsText.Get("EffectHeading"));

            // The 120×100 canvas is scaled into the 70×58 frame with UniformToFill. The scale is
            // max(70/120, 58/100), about 0.583, so the canvas renders at about 70×58.3 and the
            // frame clips the small overflow.
            var effectArea = new Canvas {
                Width = 120, Height = 100, IsHitTestVisible = false, ClipToBounds = true
            };
            var effectFrame = new Border {
                Child = new Viewbox { Child = effectArea, Stretch = Stretch.UniformToFill },
                Width = 70, Height = 58, ClipToBounds = true, Background = Theme.Cream,
                CornerRadius = new CornerRadius(9), Margin = new Thickness(8, 0, 0, 0)
            };
            DockPanel.SetDock(effectFrame, Dock.Right);
            effectHead.Children.Add(effectFrame);
            effectHead.Children.Add(effectText);
            // A small copy of the pet's current appearance drawn at (18,14) on the demo canvas;
            // updatePreview refreshes its source.
            var mini = new Image {
                Source = pet.DisplayedAppearance, Width = 84, Height = 72,
                Stretch = Stretch.Uniform
            };
            RenderOptions.SetBitmapScalingMode(mini, BitmapScalingMode.HighQuality);
            Canvas.SetLeft(mini, 18);
            Canvas.SetTop(mini, 14);
            effectArea.Children.Add(mini);
            // Demo player that draws into effectArea. It is stopped whenever the preview becomes
            // unavailable and when the window closes.
            var effectDemo = new ClickEffects(effectArea, 48);
            var effectHint = Theme.Text(DesktopSettingsText.Get("EffectHint"), 11, Theme.Sub, false);
            effectHint.TextWrapping = TextWrapping.Wrap;
            effectHint.Margin = new Thickness(0, 2, 0, 0);
            effectPanel.Children.Add(effectHint);
            // The preview is enabled only if the scene allows effects and the effect is not
            // "none". The hint checks the scene first: with effects blocked by the scene and the
            // effect set to "none", it shows EffectQuiet, not EffectOff.
            Action updatePreview = delegate {
                mini.Source = pet.DisplayedAppearance;
                bool off = cfg.ClickEffect == "none";
                effectPreview.IsEnabled = pet.SceneAllowsEffects && !off;
                effectHint.Text = DesktopSettingsText.Get(!pet.SceneAllowsEffects
                    ? "EffectQuiet" : off ? "EffectOff" : "EffectHint");
                if (!effectPreview.IsEnabled) effectDemo.Stop();
            };
            // State is refreshed before playing, so a scene or effect change made since the last
            // refresh cannot start a demo that should be disabled.
            Action playEffect = delegate {
                updatePreview();
                if (effectPreview.IsEnabled)
                    effectDemo.Play(cfg.ClickEffect, pet.ReducedEffects);
            };
            // The null check skips events raised while no item is selected.
            effectChoice.SelectionChanged += delegate {
                var choice = effectChoice.SelectedItem as ClickEffectChoice;
                if (choice == null) return;
                cfg.ClickEffect = choice.Id;
                playEffect();
            };
            effectPreview.Click += delegate { playEffect(); };
            updatePreview();
            // Stops a demo that may still be running when the window closes.
            Closed += delegate { effectDemo.Stop(); };

            var setting = new Border {
                BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Background = Brushes.White,
                Padding = new Thickness(9, 5, 9, 6), Margin = new Thickness(0, 0, 0, 7)
            };
            var settingPanel = new StackPanel();
            setting.Child = settingPanel;
            root.Children.Add(setting);
            var sizeHead = new DockPanel { Margin = new Thickness(0, 1, 0, 4) };
            var sizeLabel = Theme.Text("桌宠大小", 13, Theme.Ink, true);
            var sizeValue = Theme.Text(cfg.Size + "%", 13, Theme.Accent, true);
            DockPanel.SetDock(sizeValue, Dock.Right);
            sizeHead.Children.Add(sizeValue);
            sizeHead.Children.Add(sizeLabel);
            settingPanel.Children.Add(sizeHead);
            var sizeControls = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
            settingPanel.Children.Add(sizeControls);
            var reset = Button("恢复默认", Theme.Lavender, Theme.Accent, 68);
            reset.Margin = new Thickness(9, 0, 0, 0);
            DockPanel.SetDock(reset, Dock.Right);
            sizeControls.Children.Add(reset);
            // Ranges from Config.MinSize to Config.MaxSize and snaps to whole percents;
            // ValueChanged rounds, stores the value and calls pet.ApplySize.
            var size = new Slider {
                Minimum = Config.MinSize, Maximum = Config.MaxSize, Value = cfg.Size,
                SmallChange = 1, LargeChange = 10, TickFrequency = 1,
                IsSnapToTickEnabled = true, IsMoveToPointEnabled = true,
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(size, "桌宠大小");
            sizeControls.Children.Add(size);
            size.ValueChanged += delegate {
                cfg.Size = (int)Math.Round(size.Value);
                sizeValue.Text = cfg.Size + "%";
                pet.ApplySize();
            };
            // Reset only moves the slider. The resulting ValueChanged updates cfg, the label and
            // the pet through the same path as a drag, and it does not fire if the size is already
            // the default.
            reset.Click += delegate { size.Value = Config.DefaultSize; };
            var sizeHint = Theme.Text("最小：桌面图标大小　最大：原始大小", 11, Theme.Sub, false);
            sizeHint.Margin = new Thickness(0, 0, 0, 1);
            settingPanel.Children.Add(sizeHint);

            // IsChecked is set in the initializer before any handler is attached, so the initial
            // state does not write back to pet or cfg.
            var topmost = new CheckBox {
                Content = "保持在其他窗口上方", IsChecked = cfg.Topmost,
                Margin = new Thickness(0, 3, 0, 4)
            };
            // A chained assignment keeps the pet window and the stored setting in step.
            topmost.Checked += delegate { pet.Topmost = cfg.Topmost = true; };
            topmost.Unchecked += delegate { pet.Topmost = cfg.Topmost = false; };
            settingPanel.Children.Add(topmost);
            // No initial state is given here; it is read from startup just below, so a read
            // failure can disable the box instead.
            var launch = new CheckBox {
                Content = "登录 Windows 后自动启动",
                Margin = new Thickness(0, 0, 0, 2)
            };
            settingPanel.Children.Add(launch);
            notice = Theme.Text("只影响当前 Windows 账户。", 11, Theme.Sub, false);
            notice.TextWrapping = TextWrapping.Wrap;
            settingPanel.Children.Add(notice);
            // If the current state cannot be read, the box is disabled, so the user cannot toggle
            // from an unknown state.
            try { launch.IsChecked = startup.Enabled(); }
            catch (Exception e) {
                launch.IsEnabled = false;
                notice.Text = "无法读取启动设置：" + e.Message;
            }
            // Click is used rather than Checked/Unchecked because setting IsChecked from code does
            // not raise Click, so the revert in the catch block cannot call startup.Set again.
            launch.Click += delegate {
                try {
                    startup.Set(launch.IsChecked == true);
                    notice.Text = launch.IsChecked == true
                        ? "已开启；下次登录后会自动出现。"
                        : "已关闭；下次登录不会自动出现。";
                } catch (Exception e) {
                    // After a failed change the box shows the real state again; if even that
                    // cannot be read, it shows unchecked.
                    try { launch.IsChecked = startup.Enabled(); }
                    catch { launch.IsChecked = false; }
                    notice.Text = "无法修改启动设置：" + e.Message;
                }
            };

            // Two equal star columns with an 8-pixel gap between them; the next two rows use the
            // same layout.
            var appRow = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            appRow.ColumnDefinitions.Add(new ColumnDefinition());
            appRow.ColumnDefinitions.Add(new ColumnDefinition {
                Width = new GridLength(8)
            });
            appRow.ColumnDefinitions.Add(new ColumnDefinition());
            root.Children.Add(appRow);
            var appearance = Button(AppearanceText.Get("Open"), Theme.Lavender, Theme.Accent, 80);
            appRow.Children.Add(appearance);
            appearance.Click += delegate {
                pet.OpenAppearance(this);
            };
            var rhythmButton = Button(RhythmText.Get("Open"), Theme.Lavender,
                Theme.Accent, 80);
            Grid.SetColumn(rhythmButton, 2);
            appRow.Children.Add(rhythmButton);
            rhythmButton.Click += delegate {
                // ShowDialog blocks this handler until the dialog closes. The refresh handler
                // attached later therefore runs after the dialog has made its changes.
                new RhythmSettings(pet, cfg) { Owner = this }.ShowDialog();
            };
            var addonRow = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            addonRow.ColumnDefinitions.Add(new ColumnDefinition());
            addonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            addonRow.ColumnDefinitions.Add(new ColumnDefinition());
            root.Children.Add(addonRow);
            var scene = Button(SceneText.Get("Open"), Theme.Lavender, Theme.Accent, 80);
            addonRow.Children.Add(scene);
            scene.Click += delegate {
                new SceneSettings(pet, cfg) { Owner = this }.ShowDialog();
            };
            var topology = Button(TopologyText.Get("Open"), Theme.Lavender, Theme.Accent, 80);
            Grid.SetColumn(topology, 2);
            addonRow.Children.Add(topology);
            topology.Click += delegate {
                new TopologySettings(pet, cfg) { Owner = this }.ShowDialog();
            };
            var addonRowTwo = new Grid { Margin = new Thickness(0, 0, 0, 7) };
            addonRowTwo.ColumnDefinitions.Add(new ColumnDefinition());
            addonRowTwo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            addonRowTwo.ColumnDefinitions.Add(new ColumnDefinition());
            root.Children.Add(addonRowTwo);
            var resources = Button(ResourceText.Get("Open"), Theme.Lavender, Theme.Accent, 80);
            // Spans all three columns, so the only button in this row fills the full width.
            Grid.SetColumnSpan(resources, 3);
            addonRowTwo.Children.Add(resources);
            resources.Click += delegate {
                new ResourceSettings(pet, cfg) { Owner = this }.ShowDialog();
            };
            // Re-reads every module's state from cfg and pet and redraws each module button's
            // status line, the effect preview and the companion status.
            Action refresh = delegate {
                updatePreview();
                companionStatus.Text = DesktopSettingsText.Get(pet.PresentationStatusKey);
                // Appearance shows the built-in status whenever cfg.Appearance is not an id known
                // to AppearanceCatalog.
                ModuleStatus(appearance, AppearanceText.Get("Open"), DesktopSettingsText.Get(!AppearanceCatalog.IsId(cfg.Appearance) ? "AppearanceBuiltIn" : "AppearanceCustom"));
                ModuleStatus(rhythmButton, RhythmText.Get("Open"), DesktopSettingsText.Get(cfg.Rhythm.Enabled ? "ModuleOn" : "ModuleOff"));
                ModuleStatus(scene, SceneText.Get("Open"), DesktopSettingsText.Get(cfg.Scene.Enabled ? "ModuleOn" : "ModuleOff"));
                ModuleStatus(topology, TopologyText.Get("Open"), DesktopSettingsText.Get(cfg.Topology.Enabled ? "ModuleOn" : "ModuleOff"));
                topology.ToolTip = DesktopSettingsText.Get("TopologyPriorityHint");
                ModuleStatus(resources, ResourceText.Get("Open"), DesktopSettingsText.Get(cfg.Resource.Enabled ? "ModuleOn" : "ModuleOff"));
            };
            // These handlers are attached after each button's own Click handler, so refresh runs
            // once that handler, including any modal dialog, has returned.
            foreach (Button moduleButton in new[] { appearance, rhythmButton, scene, topology, resources })
                moduleButton.Click += delegate { refresh(); };
            // Picks up changes made elsewhere while this window was in the background.
            Activated += delegate { refresh(); };
            // The pet's event holds this closure, which references the controls, so it is removed
            // on Closed to stop updates to a closed window.
            pet.PresentationChanged += refresh;
            Closed += delegate { pet.PresentationChanged -= refresh; };
            // The first call also turns each module button's plain label into the two-line title
            // and status layout built by ModuleStatus.
            refresh();

            saveStatus = Theme.Text("", 12, Theme.B("#A13F58"), false);
            saveStatus.TextWrapping = TextWrapping.Wrap;
            saveStatus.Visibility = Visibility.Collapsed;
            saveStatus.Margin = new Thickness(0, 0, 0, 10);
            root.Children.Add(saveStatus);

            // Two auto-width columns for Home and Exit, and a star column where Done is
            // right-aligned.
            var actions = new Grid();
            actions.ColumnDefinitions.Add(new ColumnDefinition {
                Width = GridLength.Auto
            });
            actions.ColumnDefinitions.Add(new ColumnDefinition {
                Width = GridLength.Auto
            });
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            root.Children.Add(actions);
            var home = Button("回右下角", Theme.Lavender, Theme.Accent, 75);
            home.Margin = new Thickness(0, 0, 6, 0);
            actions.Children.Add(home);
            home.Click += delegate { pet.Home(); pet.Ping(); };
            var exit = Button("退出桌宠", Theme.B("#FBEAF0"), Theme.B("#825475"), 75);
            Grid.SetColumn(exit, 1);
            actions.Children.Add(exit);
            // Settings are saved before anything closes; on failure the window stays open with
            // saveStatus visible. exiting is set before Close so the Closing handler does not save
            // again, and then the pet itself is closed.
            exit.Click += delegate {
                if (!SaveSettings()) return;
                exiting = true;
                Close(); pet.Close();
            };
            var close = Button("完成", Theme.Accent, Brushes.White, 63);
            close.HorizontalAlignment = HorizontalAlignment.Right;
            // Enter presses Done and goes through the same save-on-close path.
            close.IsDefault = true;
            Grid.SetColumn(close, 2);
            actions.Children.Add(close);
            close.Click += delegate { Close(); };
            // Covers every close path: Done, Escape and the title-bar close button. A failed save
            // cancels the close so the error stays in view.
            Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e)
            {
                if (!exiting && !SaveSettings()) e.Cancel = true;
            };
            // Handled in the tunneling phase at the window, so Escape closes the window before any
            // focused control sees the key.
            PreviewKeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Escape) { e.Handled = true; Close(); }
            };
        }

        /// <summary>
        /// Chooses the plain or the update-available format depending on whether
        /// Program.AvailableUpdate is set, and fills it with UpdateRelease.Current.
        /// </summary>
        static string UpdateLabel() {
            return string.Format(
                DesktopSettingsText.Get(Program.AvailableUpdate == null
                    ? "UpdateVersion" : "UpdateAvailableVersion"),
                UpdateRelease.Current);
        }
        /// <summary>
        /// Runs in two stages: a background check, then a user prompt, then a background download
        /// that finishes by launching the update helper and closing. Every UI change happens in
        /// Dispatcher callbacks on the UI thread.
        /// </summary>
        void CheckForUpdate(Button button) {
            // checkingUpdate blocks repeats from this window. Program.UpdateInProgress is read
            // with Volatile because it is shared and is claimed with Interlocked below.
            if (checkingUpdate
                || Volatile.Read(ref Program.UpdateInProgress) != 0)
                return;
            UpdateRelease.Source source;
            try {
                // A thrown error means the update configuration could not be read and is shown as
                // a warning. A null result means no source is configured.
                source = UpdateRelease.Configured(Path.GetDirectoryName(Program.Exe));
            }
            catch (Exception e) {
                MessageBox.Show(this,
                    DesktopSettingsText.Get("UpdateConfigError") + "\n" + e.Message,
                    "桌面陪伴", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (source == null) {
                MessageBox.Show(this, DesktopSettingsText.Get("UpdateNotConfigured"),
                    "桌面陪伴", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Set before the task starts, so clicks arriving before the check finishes are
            // ignored.
            checkingUpdate = true;
            button.IsEnabled = false;
            versionStatus.Text = string.Format(
                DesktopSettingsText.Get("UpdateChecking"), UpdateRelease.Current);
            // The check runs off the UI thread. Its exception is captured and handed to the UI
            // callback rather than left inside the task.
            Task.Factory.StartNew(delegate {
                UpdateRelease.Offer offer = null;
                Exception failure = null;
                try { offer = UpdateRelease.Check(source, UpdateRelease.Current); }
                catch (Exception e) { failure = e; }
                // If the window has been closed meanwhile, IsLoaded is false and the callback
                // touches nothing.
                Dispatcher.BeginInvoke((Action)delegate {
                    if (!IsLoaded) return;
                    checkingUpdate = false;
                    button.IsEnabled = true;
                    // A failed check leaves offer null, so AvailableUpdate is cleared and the
                    // label falls back to the plain version text.
                    Program.AvailableUpdate = offer == null ? null : offer.Version;
                    versionStatus.Text = UpdateLabel();
                    if (failure != null) {
                        MessageBox.Show(this,
                            DesktopSettingsText.Get("UpdateCheckFailed")
                            + "\n" + failure.Message,
                            "桌面陪伴", MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        return;
                    }
                    if (offer == null) {
                        MessageBox.Show(this, DesktopSettingsText.Get("UpdateNone"),
                            "桌面陪伴", MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        return;
                    }
                    // No is the default button, so pressing Enter does not start a download.
                    MessageBoxResult answer = MessageBox.Show(this,
                        string.Format(DesktopSettingsText.Get("UpdatePrompt"),
                            offer.Version),
                        "桌面陪伴",
                        MessageBoxButton.YesNo, MessageBoxImage.Question,
                        MessageBoxResult.No);
                    // CompareExchange atomically claims the shared flag from 0 to 1; if another
                    // download already holds it, the method returns without starting a second one.
                    if (answer != MessageBoxResult.Yes
                        || Interlocked.CompareExchange(ref Program.UpdateInProgress, 1, 0) != 0)
                        return;
                    checkingUpdate = true;
                    button.IsEnabled = false;
                    versionStatus.Text = string.Format(
                        DesktopSettingsText.Get("UpdateDownloading"),
                        UpdateRelease.Current);
                    Task.Factory.StartNew(delegate {
                        string stage = null;
                        Exception installFailure = null;
                        try {
                            stage = UpdateRelease.Download(
                                Path.GetDirectoryName(Program.Exe), source, offer);
                        }
                        catch (Exception e) { installFailure = e; }
                        Dispatcher.BeginInvoke((Action)delegate {
                            // The shared flag and checkingUpdate are released first, so every
                            // outcome, including a closed window, frees them.
                            Interlocked.Exchange(ref Program.UpdateInProgress, 0);
                            checkingUpdate = false;
                            // If the window closed during the download, any staged files are
                            // discarded instead of being installed.
                            if (!IsLoaded) {
                                if (stage != null)
                                    UpdateRelease.Discard(stage, offer);
                                return;
                            }
                            button.IsEnabled = true;
                            versionStatus.Text = UpdateLabel();
                            if (installFailure != null) {
                                MessageBox.Show(this,
                                    DesktopSettingsText.Get("UpdateDownloadFailed")
                                    + "\n" + installFailure.Message,
                                    "桌面陪伴", MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                                return;
                            }
                            // Settings are saved before the helper is launched and the app closes.
                            // If the save fails, the staged download is discarded and the save
                            // error stays visible.
                            if (!SaveSettings()) {
                                UpdateRelease.Discard(stage, offer);
                                return;
                            }
                            try {
                                // exiting is set only after the helper has launched. If the launch
                                // throws, the stage is discarded and the window stays open.
                                UpdateRelease.LaunchHelper(stage);
                                exiting = true;
                                Close();
                                pet.Close();
                            }
                            catch (Exception e) {
                                UpdateRelease.Discard(stage, offer);
                                MessageBox.Show(this,
                                    DesktopSettingsText.Get("UpdateLaunchFailed")
                                    + "\n" + e.Message,
                                    "桌面陪伴", MessageBoxButton.OK,
                                    MessageBoxImage.Error);
                            }
                        });
                    });
                });
            });
        }

        /// <summary>
        /// Returns cfg.TrySave's result and keeps saveStatus in step with it. The Closing handler,
        /// the exit button and the update install all depend on a false return to stop closing.
        /// </summary>
        internal bool SaveSettings() {
            if (cfg.TrySave()) { saveStatus.Visibility = Visibility.Collapsed; return true; }
            saveStatus.Text = DesktopSettingsText.Get("SaveError");
            saveStatus.Visibility = Visibility.Visible;
            return false;
        }

        /// <summary>
        /// The first call replaces the button's plain text with a StackPanel holding a title line
        /// and a status line. Later calls find that panel and update only the status line, so title
        /// is only used on the first call and for the automation name.
        /// </summary>
        static void ModuleStatus(Button button, string title,
            string status) {
            var content = button.Content as StackPanel;
            if (content == null) {
                button.MinHeight = 44; button.Padding = new Thickness(0);
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                content = new StackPanel { Margin = new Thickness(6, 3, 6, 3),
                    VerticalAlignment = VerticalAlignment.Center };
                var titleText = Theme.Text(title, 13, Theme.Ink, true);
                titleText.TextAlignment = TextAlignment.Center;
                var statusText = Theme.Text(status, 11, Theme.Sub, false);
                statusText.TextAlignment = TextAlignment.Center;
                statusText.Margin = new Thickness(0, 2, 0, 0);
                content.Children.Add(titleText);
                content.Children.Add(statusText);
                button.Content = content;
            }
            // Index 1 is always the status TextBlock added in the block above.
            var label = (TextBlock)content.Children[1];
            label.Text = status;
            // Green marks the On state by comparing against the localized ModuleOn text, so only
            // that exact string gets the green color.
            label.Foreground = status == DesktopSettingsText.Get("ModuleOn")
                ? Theme.B("#296D64") : Theme.Sub;
            // Screen readers hear both the module title and its current state.
            AutomationProperties.SetName(button, title + "，" + status);
        }
        /// <summary>
        /// Replaces the default button chrome with a rounded Border whose fill, border and padding
        /// come from the button, so later changes such as ModuleStatus setting Padding to 0 still
        /// apply.
        /// </summary>
        internal static Button Button(string label, Brush fill, Brush foreground, double width) {
            var button = new Button {
                Content = label, HorizontalContentAlignment = HorizontalAlignment.Center,
                MinWidth = width, Padding = new Thickness(7, 4, 7, 4), MinHeight = 31,
                Background = fill, Foreground = foreground,
                BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold
            };
            var surface = new FrameworkElementFactory(typeof(Border));
            surface.Name = "ButtonSurface";
            surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            surface.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            surface.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            surface.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            surface.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // An underscore in a label then becomes an access key rather than showing as text.
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            surface.AppendChild(content);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = surface };
            // Later triggers win when several set the same property: pressed (0.65) overrides
            // hover (0.80), and disabled (0.42) overrides both.
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.80d));
            template.Triggers.Add(hover);
            var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.65d));
            template.Triggers.Add(pressed);
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.42d));
            template.Triggers.Add(disabled);
            var focused = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
            // Targets the named Border, replacing its template-bound border brush with the accent
            // while the button has keyboard focus.
            focused.Setters.Add(new Setter(Border.BorderBrushProperty, Theme.Accent, "ButtonSurface"));
            template.Triggers.Add(focused);
            button.Template = template;
            return button;
        }
    }
}
