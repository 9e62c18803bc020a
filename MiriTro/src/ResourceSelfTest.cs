/*
 * Runs the resource-feedback feature through a fixed sequence of checks, and the first unmet
 * expectation aborts the run with its reason. It first seeds a settings file, then reloads Config
 * from it to verify defaults, the save round trip and clamping. Next it drives ResourceDebounce,
 * the ResourceMonitor helpers and several fresh ResourceEngine instances with scripted samples at
 * absolute timestamps. Finally it builds the real settings window and a Pet, edits and saves
 * through the located controls, and checks how the status badge and the click greeting interact.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;

namespace MiriTro {
    internal static class ResourceSelfTest {
        /// <summary>
        /// Throws rather than returning a flag, so Run stops at the first failed check and the
        /// exception message names the broken expectation.
        /// </summary>
        private static void Expect(bool value, string reason) { if (!value) throw new InvalidOperationException(reason); }
        /// <summary>
        /// Every reading defaults to null so a test can simulate a missing sensor; the tasks array
        /// is indexed download, build, render, the same order MatchTasks fills.
        /// </summary>
        private static ResourceSample Sample(int? cpu = null, int? memory = null, int? battery = null, bool? offline = null, bool?[] tasks = null, int? volume = null, string device = null) {
            return new ResourceSample { Cpu = cpu, Memory = memory, UnpluggedBattery = battery, Offline = offline, Tasks = tasks, Volume = volume, AudioDevice = device };
        }
        /// <summary>
        /// Seconds are absolute timestamps since the engine's first sample, not deltas, which is
        /// why consecutive calls may repeat 0 and holds are measured as differences between calls.
        /// </summary>
        private static void Step(ResourceEngine engine, ResourceOptions options, ResourceSample sample, int seconds, bool quiet = false) { engine.Step(options, sample, TimeSpan.FromSeconds(seconds), quiet); }
        /// <summary>
        /// Depth-first search of the logical tree, testing the root itself first and returning the
        /// first match or null. The logical tree exists before the window is shown or laid out,
        /// which the visual tree would not guarantee.
        /// </summary>
        internal static T Find<T>(DependencyObject root, Func<T, bool> predicate) where T : DependencyObject {
            if (root is T && predicate((T)root)) return (T)root;
            foreach (object value in LogicalTreeHelper.GetChildren(root)) {
                DependencyObject item = value as DependencyObject;
                // Logical children can be plain objects such as strings used as content, so
                // non-DependencyObject entries are skipped.
                if (item == null) continue;
                T found = Find<T>(item, predicate);
                if (found != null) return found;
            }
            return null;
        }
        internal static void Run(string root, Startup startup) {
            Directory.CreateDirectory(root);
            string path = Path.Combine(root, "resource-settings.txt");
            // Only a volume key is written, so every resource option read afterwards comes from
            // Config's defaults, and the later round trip can prove the unrelated volume setting
            // survives.
            File.WriteAllText(path, "volume=31\r\n");
            Config config = new Config(path);
            Expect(!config.Resource.Enabled && config.Resource.Progress && config.Resource.OnlyIdle && !config.Resource.VolumeLink && config.Resource.Cpu == 85 && config.Resource.Memory == 88 && config.Resource.Battery == 20 && config.Resource.Hold == 12 && ResourceOptions.NormalizePriority(config.Resource.Priority) == "Battery,Cpu,Memory,Network,Download,Build,Render,Finished,VolumeUp,VolumeDown", "resource feedback is disabled by default and low-disturbance options have defaults");
            // Rules receives a CRLF-separated list, and the reload below expects it stored as
            // "exe:downloader;title:Large file", joined by semicolons.
            config.Resource = new ResourceOptions { Enabled = true, Progress = false, OnlyIdle = false, VolumeLink = true, Cpu = 74, Memory = 82, Battery = 18, Hold = 9, IdleSeconds = 45, LowFpsAt = 76, Download = ResourceOptions.Rules("exe:downloader\r\ntitle:Large file"), Build = @"exe:compiler", Render = "title:Render job", Priority = "Download,Cpu,Network,Memory,Battery,Build,Render,Finished,VolumeDown,VolumeUp" };
            Expect(config.TrySave(), "resource configuration saves");
            Config loaded = new Config(path);
            Expect(loaded.Resource.Enabled && !loaded.Resource.Progress && !loaded.Resource.OnlyIdle && loaded.Resource.VolumeLink && loaded.Resource.Cpu == 74 && loaded.Resource.Memory == 82 && loaded.Resource.Battery == 18 && loaded.Resource.Hold == 9 && loaded.Resource.IdleSeconds == 45 && loaded.Resource.LowFpsAt == 76 && loaded.Resource.Download == "exe:downloader;title:Large file" && loaded.Resource.Build == "exe:compiler" && loaded.Resource.Render == "title:Render job" && loaded.Volume == 31 && loaded.Resource.Priority == "Download,Cpu,Network,Memory,Battery,Build,Render,Finished,VolumeDown,VolumeUp", "resource configuration round-trips without changing existing settings");
            // The appended keys follow the saved ones, so the clamped values below show that the
            // later lines are read and that 1000 is cut to 100 and 0 raised to 5.
            File.AppendAllText(path, "resource.cpu=1000\r\nresource.battery=0\r\n");
            Config clamped = new Config(path);
            Expect(clamped.Resource.Cpu == 100 && clamped.Resource.Battery == 5, "resource thresholds clamp malformed extremes");
            // Only the prefix is compared, because normalization also appends the categories the
            // input left out.
            Expect(ResourceOptions.NormalizePriority("Cpu,Cpu,unknown,Network").StartsWith("Cpu,Network,", StringComparison.Ordinal), "priority normalization removes duplicates and unknown entries while preserving user order");
            ResourceDebounce delayed = new ResourceDebounce();
            // The third and fourth arguments are hold lengths; here a true reading must persist
            // from 0 until 4 seconds before Active turns on, and the return value stays false
            // throughout.
            Expect(!delayed.Step(true, TimeSpan.Zero, 4, 6) && !delayed.Active, "debounce does not activate on a single sample");
            Expect(!delayed.Step(true, TimeSpan.FromSeconds(3), 4, 6) && !delayed.Active, "activation waits for the configured hold");
            Expect(!delayed.Step(true, TimeSpan.FromSeconds(4), 4, 6) && delayed.Active, "activation occurs at the hold boundary");
            // A null reading at 30 seconds drops Active without a true return, so a sensor that
            // disappears is not mistaken for a finished task.
            Expect(!delayed.Step(null, TimeSpan.FromSeconds(30), 4, 6) && !delayed.Active, "lost sensors expire quietly and never signal task completion");
            // The expected 80 fits one minus the idle delta 20 over the total delta 100. The
            // counter running backwards from 10 to 9 yields null, and 255 in every battery field
            // yields null.
            Expect(ResourceMonitor.CpuPercent(10, 100, 30, 200) == 80 && ResourceMonitor.CpuPercent(10, 100, 9, 200) == null && ResourceMonitor.BatteryLevel(1, 0, 11) == 100 && ResourceMonitor.BatteryLevel(0, 0, 12) == 12 && ResourceMonitor.BatteryLevel(255, 255, 255) == null, "CPU counter and battery helper tolerate missing or invalid readings");
            ResourceOptions rules = new ResourceOptions { Download = ResourceOptions.Rules("exe:Downloader.exe\ntitle:Large File"), Build = "exe:Compiler", Render = "title:Render" };
            var matches = new bool?[] { false, false, false };
            // The same array collects across these calls, so each call only has to set its own
            // category. The process "downloader" matches "exe:Downloader.exe" despite the suffix
            // and case difference.
            ResourceMonitor.MatchTasks(rules, "downloader", "", matches);
            // Title rules match as substrings ignoring case: "Large File" is found inside "A LARGE
            // FILE - 2%".
            ResourceMonitor.MatchTasks(rules, "other", "A LARGE FILE - 2%", matches);
            ResourceMonitor.MatchTasks(rules, "COMPILER", "", matches);
            ResourceMonitor.MatchTasks(rules, "other", "Render queue", matches);
            Expect(matches[0] == true && matches[1] == true && matches[2] == true, "task process and title rules match case-insensitively");
            matches = new bool?[] { false, false, false };
            // A fresh array ensures a false here is not masked by the earlier compiler match.
            ResourceMonitor.MatchTasks(rules, "compiler-helper", "", matches);
            Expect(matches[1] == false, "process rules do not match partial process names");
            ResourceOptions caution = new ResourceOptions { Enabled = true, Progress = true, OnlyIdle = false, Hold = 4, Cpu = 85, Memory = 88, Battery = 20, LowFpsAt = 80 };
            ResourceEngine engine = new ResourceEngine();
            // The first sample at load 20 sets a baseline, so the rise to 90 at time 0 starts the
            // four-second hold.
            Step(engine, caution, Sample(20, 30, 100, false, new bool?[] { false, false, false }), 0);
            Step(engine, caution, Sample(90, 30, 100, false, new bool?[] { false, false, false }), 0);
            Step(engine, caution, Sample(90, 30, 100, false, new bool?[] { false, false, false }), 3);
            Expect(engine.Alert == ResourceCue.None, "CPU alert waits for its anti-flap hold");
            Step(engine, caution, Sample(90, 30, 100, false, new bool?[] { false, false, false }), 4);
            // Load has stayed at 90 from 0 to 4 seconds, exactly the Hold of 4, so the alert
            // appears; ReduceMotion is already on because 90 also exceeds LowFpsAt 80.
            Expect(engine.Alert == ResourceCue.Cpu && engine.ReduceMotion && engine.ShouldAnnounce(TimeSpan.FromSeconds(4)), "sustained CPU load raises a throttled alert");
            engine.Announced(TimeSpan.FromSeconds(4));
            Expect(!engine.ShouldAnnounce(TimeSpan.FromSeconds(5)), "the same active alert does not repeat");
            // Recovery runs from 5 to 11 seconds, six seconds, matching the longer release hold
            // seen in the debounce check.
            Step(engine, caution, Sample(20, 30, 100, false, new bool?[] { false, false, false }), 5);
            Step(engine, caution, Sample(20, 30, 100, false, new bool?[] { false, false, false }), 11);
            Expect(engine.Alert == ResourceCue.None, "resource alert clears only after its recovery hold");
            ResourceOptions priority = new ResourceOptions { Enabled = true, Progress = true, OnlyIdle = false, Hold = 4, Priority = "Download,Cpu,Battery,Memory,Network,Build,Render,Finished,VolumeUp,VolumeDown" };
            ResourceEngine clash = new ResourceEngine();
            Step(clash, priority, Sample(20, null, null, null, new bool?[] { false, false, false }), 0);
            // Download and high CPU begin together at time 0, so both satisfy the hold at 4 and
            // only the priority order decides what is shown.
            Step(clash, priority, Sample(90, null, null, null, new bool?[] { true, false, false }), 0);
            Step(clash, priority, Sample(90, null, null, null, new bool?[] { true, false, false }), 4);
            Expect(clash.Alert == ResourceCue.Cpu && clash.Presentation(priority, TimeSpan.FromSeconds(4)) == ResourceCue.Download, "custom priority selects a running task over a simultaneous CPU alert");
            // No new sample is stepped, so the changed result shows that Presentation reads the
            // order from the options on each call.
            priority.Priority = "Cpu,Download,Battery,Memory,Network,Build,Render,Finished,VolumeUp,VolumeDown";
            Expect(clash.Presentation(priority, TimeSpan.FromSeconds(4)) == ResourceCue.Cpu, "changing the priority order changes the continuously presented status");
            ResourceOptions performance = new ResourceOptions { Cpu = 85, Memory = 88, LowFpsAt = 70, Hold = 4 };
            ResourceEngine responsive = new ResourceEngine();
            Step(responsive, performance, Sample(20, 30, null, null, null), 0);
            // Load 75 is below Cpu 85 but above LowFpsAt 70. ReduceMotion is expected by 3
            // seconds, only two seconds after the rise, so it engages before the four-second alert
            // hold would complete.
            Step(responsive, performance, Sample(75, 30, null, null, null), 1);
            Step(responsive, performance, Sample(75, 30, null, null, null), 3);
            Expect(responsive.ReduceMotion && responsive.Alert == ResourceCue.None, "performance threshold lowers animation rate before an alert threshold");
            Step(responsive, performance, Sample(20, 30, null, null, null), 4);
            Step(responsive, performance, Sample(20, 30, null, null, null), 10);
            Expect(!responsive.ReduceMotion, "animation rate returns to normal after load recovers");
            ResourceEngine sensing = new ResourceEngine();
            // CPU, memory and battery are null, so only task state can produce a cue here.
            Step(sensing, caution, Sample(null, null, null, null, new bool?[] { false, false, false }), 0);
            Step(sensing, caution, Sample(null, null, null, null, new bool?[] { true, false, false }), 0);
            Step(sensing, caution, Sample(null, null, null, null, new bool?[] { true, false, false }), 4);
            Expect(sensing.Passive(caution, TimeSpan.FromSeconds(4)) == ResourceCue.Download, "recognized task shows its category rather than fabricated progress");
            Step(sensing, caution, Sample(null, null, null, null, new bool?[] { false, false, false }), 5);
            Step(sensing, caution, Sample(null, null, null, null, new bool?[] { false, false, false }), 11);
            // The download disappeared at 5, and by 11, six seconds later, its release is
            // confirmed and produces Finished.
            Expect(sensing.Passive(caution, TimeSpan.FromSeconds(11)) == ResourceCue.Finished, "task disappearance produces one completion edge");
            // Losing the download sensor at 40 seconds must not produce Finished again, even
            // though the task is no longer reported as running.
            Step(sensing, caution, Sample(null, null, null, null, new bool?[] { null, false, false }), 40);
            Expect(sensing.Passive(caution, TimeSpan.FromSeconds(40)) != ResourceCue.Finished, "sensor loss does not create a completion celebration");
            ResourceEngine quiet = new ResourceEngine();
            Step(quiet, caution, Sample(null, null, null, null, new bool?[] { false, false, false }), 0);
            Step(quiet, caution, Sample(null, null, null, null, new bool?[] { true, false, false }), 1);
            Step(quiet, caution, Sample(null, null, null, null, new bool?[] { true, false, false }), 5);
            Step(quiet, caution, Sample(null, null, null, null, new bool?[] { false, false, false }), 6);
            // The completion confirms on this quiet step, and the engine still records the end of
            // the task but yields None instead of a Finished cue.
            Step(quiet, caution, Sample(null, null, null, null, new bool?[] { false, false, false }), 12, true);
            Expect(quiet.Passive(caution, TimeSpan.FromSeconds(12)) == ResourceCue.None, "do-not-disturb updates task state without presenting a completion cue");
            ResourceEngine volumeEngine = new ResourceEngine();
            ResourceOptions volume = new ResourceOptions { VolumeLink = true };
            Step(volumeEngine, volume, Sample(null, null, null, null, null, 20, "speaker-a"), 0);
            // Both samples name the same device, so a rise from 20 to 30 is treated as a volume
            // change and not as a device switch.
            Step(volumeEngine, volume, Sample(null, null, null, null, null, 30, "speaker-a"), 1);
            Expect(volumeEngine.Passive(volume, TimeSpan.FromSeconds(1)) == ResourceCue.VolumeUp, "optional volume linkage reacts to a meaningful change");
            // Clears only the transient volume cue; the next Passive call at 2 seconds must then
            // yield None.
            volumeEngine.SuppressTransient();
            Expect(volumeEngine.Passive(volume, TimeSpan.FromSeconds(2)) == ResourceCue.None, "quiet mode clears transient volume feedback");
            // The three flags are read as do-not-disturb, resource alert and greeting, and the
            // expected result is always the highest flag that is set.
            Expect(CompanionLoop.Priority(true, true, true) == CompanionPriority.DoNotDisturb && CompanionLoop.Priority(false, true, true) == CompanionPriority.ResourceAlert && CompanionLoop.Priority(false, false, true) == CompanionPriority.Greeting, "global priority keeps do-not-disturb above alerts and greetings");

            // Render the dedicated PC status settings window with its real styles and automation names.
            Pet pet = new Pet(new Config(path), startup, false);
            // A separate Config instance is passed in, so the saved result is checked by rereading
            // the file, not by inspecting in-memory state.
            ResourceSettings window = new ResourceSettings(pet, new Config(path));
            FrameworkElement surface = (FrameworkElement)window.Content;
            // Controls are located by the same ResourceText strings the window uses for content
            // and automation names, so a renamed label fails the lookup and not just the
            // assertions.
            CheckBox enabled = Find<CheckBox>(surface, box => object.Equals(box.Content, ResourceText.Get("Enabled")));
            TextBox cpu = Find<TextBox>(surface, box => AutomationProperties.GetName(box) == ResourceText.Get("cpu"));
            ListBox order = Find<ListBox>(surface, box => AutomationProperties.GetName(box) == ResourceText.Get("Priority"));
            Button up = Find<Button>(surface, button => object.Equals(button.Content, ResourceText.Get("PriorityUp")));
            Button save = Find<Button>(surface, button => object.Equals(button.Content, ResourceText.Get("Save")));
            Expect(enabled != null && cpu != null && order != null && up != null && save != null, "resource settings expose enable, thresholds and priority controls");
            enabled.IsChecked = true;
            cpu.Text = "70";
            // Selecting the second entry, Cpu in the saved "Download,Cpu,..." order, and clicking
            // up moves it to the front, giving the expected "Cpu,Download," prefix.
            order.SelectedIndex = 1;
            up.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The snapshot is taken after the edits but before saving, so the image shows the
            // reordered list and the changed threshold.
            SelfTest.Snap(surface, 390, 570, Path.Combine(root, "resource-settings-render.png"));
            save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Config saved = new Config(path);
            Expect(saved.Resource.Enabled && saved.Resource.Cpu == 70 && saved.Resource.Priority.StartsWith("Cpu,Download,", StringComparison.Ordinal), "resource settings save thresholds and the user's reordered status priority");
            window.Close();
            pet.Close();
            Pet clicked = new Pet(new Config(path), startup, false);
            // The cue is set directly without running an engine, so the check covers only how the
            // Pet shows the badge.
            clicked.SetResourcePresentation(ResourceCue.Cpu, true);
            Expect(clicked.ResourcePresentationCue == ResourceCue.Cpu, "detected status is visible before a click");
            // The greeting hides the badge until FinishSpeech ends the speech, which restores the
            // earlier Cpu cue without setting it again.
            clicked.PetMe();
            Expect(clicked.ResourcePresentationCue == ResourceCue.None, "click greeting temporarily replaces the detected-status badge");
            clicked.FinishSpeech();
            Expect(clicked.ResourcePresentationCue == ResourceCue.Cpu, "detected status returns when the three-second click greeting ends");
            clicked.Close();
        }
    }
}
