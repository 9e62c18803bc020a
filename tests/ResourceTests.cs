/*
 * Drives the resource watcher end to end. ResourceOptions reads and writes resource.* config lines
 * and clamps what it reads. ResourceEngine.Step takes a ResourceSample with the elapsed time since
 * start and turns held readings into an Alert, while Presentation and Passive pick which cue to
 * show under the priority order. ResourceDebounce holds a condition on and off over time, and the
 * ResourceMonitor helpers turn raw counters, battery figures and window details into readings. The
 * helpers below build samples that carry a single kind of reading and leave the rest at their
 * defaults.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace MiriTro.Tests
{
    public class ResourceTests
    {
        static ResourceSample Cpu(int? cpu)
        {
            return new ResourceSample { Cpu = cpu };
        }

        /// <summary>
        /// One flag per task rule in the order Download, Build, Render, as the MatchTasks test
        /// shows; null stands for a slot that was not read.
        /// </summary>
        static ResourceSample Tasks(params bool?[] tasks)
        {
            return new ResourceSample { Tasks = tasks };
        }

        /// <summary>
        /// Elapsed time is given in whole seconds from the first step; quiet defaults to false.
        /// </summary>
        static void Step(ResourceEngine engine, ResourceOptions options, ResourceSample sample, int seconds, bool quiet = false)
        {
            engine.Step(options, sample, TimeSpan.FromSeconds(seconds), quiet);
        }

        [Fact]
        public void SavedOptionsDriveACpuAlertThatHoldsAndReleases()
        {
            var lines = new List<string>();
            new ResourceOptions { Enabled = true, Cpu = 74, Hold = 4, IdleSeconds = 45, LowFpsAt = 76, VolumeLink = true,
                Download = ResourceOptions.Rules("exe:downloader\r\ntitle:Large file"),
                Priority = "Download,Cpu,Network,Memory,Battery,Build,Render,Finished,VolumeDown,VolumeUp" }.Write(lines);
            // These two lines come after the written ones, so they override them: 1000 is clamped
            // to 100, and the non-numeric hold is ignored, leaving 4.
            lines.Add("resource.cpu=1000");
            lines.Add("resource.hold=x");
            // Config hands every resource.* line to Read, split at its first '='.
            var options = new ResourceOptions();
            foreach (string line in lines)
            {
                string[] fields = line.Split(new[] { '=' }, 2);
                options.Read(fields[0], fields[1]);
            }
            // Progress is never set here, yet it reads back true after the round trip.
            Assert.True(options.Enabled && options.VolumeLink && options.Progress);
            Assert.Equal(new[] { 100, 4, 45, 76 }, new[] { options.Cpu, options.Hold, options.IdleSeconds, options.LowFpsAt });
            // Rules written from CRLF-separated text come back joined with semicolons.
            Assert.Equal("exe:downloader;title:Large file", options.Download);
            Assert.Equal("Download,Cpu,Network,Memory,Battery,Build,Render,Finished,VolumeDown,VolumeUp", options.Priority);

            // With a threshold of 85 and a hold of 4 seconds, readings of 90 at 0 and 3 seconds
            // are not yet enough, and the alert rises at 4.
            options.Cpu = 85;
            var engine = new ResourceEngine();
            Step(engine, options, Cpu(90), 0);
            Step(engine, options, Cpu(90), 3);
            Assert.Equal(ResourceCue.None, engine.Alert);
            Step(engine, options, Cpu(90), 4);
            Assert.Equal(ResourceCue.Cpu, engine.Alert);
            // Once Announced is recorded at 4 seconds, the same alert is not due again a second
            // later.
            Assert.True(engine.ShouldAnnounce(TimeSpan.FromSeconds(4)));
            engine.Announced(TimeSpan.FromSeconds(4));
            Assert.False(engine.ShouldAnnounce(TimeSpan.FromSeconds(5)));
            // The release also waits: the low reading starts at 5 seconds, the alert is still up
            // at 10 and clears at 11, six seconds on.
            Step(engine, options, Cpu(20), 5);
            Step(engine, options, Cpu(20), 10);
            Assert.Equal(ResourceCue.Cpu, engine.Alert);
            Step(engine, options, Cpu(20), 11);
            Assert.Equal(ResourceCue.None, engine.Alert);
        }

        [Fact]
        public void DebounceRestartsOnABrokenRunAndDropsQuietlyOnALostReading()
        {
            var debounce = new ResourceDebounce();
            // Trace with hold 4 and release 6: true at 0, false at 2 breaks the run, and true at 3
            // starts a new one.
            debounce.Step(true, TimeSpan.Zero, 4, 6);
            debounce.Step(false, TimeSpan.FromSeconds(2), 4, 6);
            debounce.Step(true, TimeSpan.FromSeconds(3), 4, 6);
            // At 6 seconds the new run is only 3 seconds old, so the debounce is not active yet.
            Assert.False(debounce.Step(true, TimeSpan.FromSeconds(6), 4, 6) || debounce.Active);
            // At 7 the run reaches 4 seconds and Active turns on, though Step returns false here.
            Assert.False(debounce.Step(true, TimeSpan.FromSeconds(7), 4, 6));
            Assert.True(debounce.Active);
            // A null reading turns Active off at once, with no release delay, and Step still
            // returns false.
            Assert.False(debounce.Step(null, TimeSpan.FromSeconds(8), 4, 6));
            Assert.False(debounce.Active);
        }

        [Fact]
        public void PriorityIsNormalisedAndPresentationFollowsAChangedOrder()
        {
            // Duplicates, unknown names, None and "3" add nothing; Cpu and Network keep the order
            // given and the missing cues follow in the order shown.
            Assert.Equal("Cpu,Network,Battery,Memory,Download,Build,Render,Finished,VolumeUp,VolumeDown",
                ResourceOptions.NormalizePriority("Cpu, Cpu,unknown,None,3,Network"));
            Assert.Equal(ResourceOptions.DefaultPriorityOrder, new ResourceOptions().PriorityOrder);
            // Memory's threshold of 50 and the default CPU threshold are both passed by readings
            // of 90, and the running Download task gives a passive cue.
            var options = new ResourceOptions { Hold = 4, Memory = 50, Priority = "Memory,Download,Cpu" };
            var engine = new ResourceEngine();
            Step(engine, options, new ResourceSample { Cpu = 90, Memory = 90, Tasks = new bool?[] { true, false, false } }, 0);
            Step(engine, options, new ResourceSample { Cpu = 90, Memory = 90, Tasks = new bool?[] { true, false, false } }, 4);
            // Memory wins the alert because it is listed before Cpu in this priority string.
            Assert.Equal(ResourceCue.Memory, engine.Alert);
            Assert.Equal(ResourceCue.Memory, engine.Presentation(options, TimeSpan.FromSeconds(4)));
            // Passive reports the running download apart from the alert.
            Assert.Equal(ResourceCue.Download, engine.Passive(options, TimeSpan.FromSeconds(4)));
            options.Priority = "Cpu,Download,Memory";
            // Presentation reads the priority at call time, so a changed order takes effect with
            // no new step.
            Assert.Equal(ResourceCue.Cpu, engine.Presentation(options, TimeSpan.FromSeconds(4)));
            // The next Step applies the new order to Alert as well.
            Step(engine, options, new ResourceSample { Cpu = 90, Memory = 90, Tasks = new bool?[] { true, false, false } }, 5);
            Assert.Equal(ResourceCue.Cpu, engine.Alert);
        }

        [Fact]
        public void AFinishedTaskCelebratesOnceButNotAfterASensorLossOrOnAQuietStep()
        {
            var options = new ResourceOptions { Hold = 4 };
            var engine = new ResourceEngine();
            // The task runs for the 4-second hold, stops at 5, and the Finished cue appears six
            // seconds later, then is gone by 40 seconds.
            Step(engine, options, Tasks(true, false, false), 0);
            Step(engine, options, Tasks(true, false, false), 4);
            Step(engine, options, Tasks(false, false, false), 5);
            Step(engine, options, Tasks(false, false, false), 11);
            Assert.Equal(ResourceCue.Finished, engine.Passive(options, TimeSpan.FromSeconds(11)));
            Assert.NotEqual(ResourceCue.Finished, engine.Passive(options, TimeSpan.FromSeconds(40)));

            var lost = new ResourceEngine();
            Step(lost, options, Tasks(true, false, false), 0);
            Step(lost, options, Tasks(true, false, false), 4);
            // A null reading between running and stopped means the task was lost, not finished, so
            // no Finished cue follows.
            Step(lost, options, Tasks(null, false, false), 5);
            Step(lost, options, Tasks(false, false, false), 12);
            Assert.Equal(ResourceCue.None, lost.Passive(options, TimeSpan.FromSeconds(12)));

            var quiet = new ResourceEngine();
            Step(quiet, options, Tasks(true, false, false), 0);
            Step(quiet, options, Tasks(true, false, false), 4);
            Step(quiet, options, Tasks(false, false, false), 5);
            // The same finish sequence with a quiet last step gives no Finished cue.
            Step(quiet, options, Tasks(false, false, false), 11, true);
            Assert.Equal(ResourceCue.None, quiet.Passive(options, TimeSpan.FromSeconds(11)));
        }

        [Fact]
        public void VolumeReactsOnTheSameDeviceOnlyAndSuppressionClearsIt()
        {
            var options = new ResourceOptions { VolumeLink = true };
            var engine = new ResourceEngine();
            // The jump from 20 to 60 comes with a change of device, so it gives no cue; only later
            // changes on device "b" count.
            Step(engine, options, new ResourceSample { Volume = 20, AudioDevice = "a" }, 0);
            Step(engine, options, new ResourceSample { Volume = 60, AudioDevice = "b" }, 1);
            Assert.Equal(ResourceCue.None, engine.Passive(options, TimeSpan.FromSeconds(1)));
            Step(engine, options, new ResourceSample { Volume = 70, AudioDevice = "b" }, 2);
            Assert.Equal(ResourceCue.VolumeUp, engine.Passive(options, TimeSpan.FromSeconds(2)));
            Step(engine, options, new ResourceSample { Volume = 40, AudioDevice = "b" }, 3);
            Assert.Equal(ResourceCue.VolumeDown, engine.Passive(options, TimeSpan.FromSeconds(3)));
            // SuppressTransient clears the pending volume cue straight away.
            engine.SuppressTransient();
            Assert.Equal(ResourceCue.None, engine.Passive(options, TimeSpan.FromSeconds(3)));
        }

        [Fact]
        public void MonitorHelpersReadCountersBatteryAndTaskRules()
        {
            // A rise of 20 in the first pair against 100 in the second leaves 80; a first value
            // that goes backwards, or a second pair with no change, gives null instead.
            Assert.Equal(80, ResourceMonitor.CpuPercent(10, 100, 30, 200));
            Assert.Null(ResourceMonitor.CpuPercent(10, 100, 9, 200));
            Assert.Null(ResourceMonitor.CpuPercent(10, 100, 30, 100));
            // A first argument of 1 gives 100 whatever the third is; 0 and 0 pass the third
            // through; a second argument of 128, or all three at 255, gives null.
            Assert.Equal(100, ResourceMonitor.BatteryLevel(1, 0, 11));
            Assert.Equal(12, ResourceMonitor.BatteryLevel(0, 0, 12));
            Assert.Null(ResourceMonitor.BatteryLevel(0, 128, 12));
            Assert.Null(ResourceMonitor.BatteryLevel(255, 255, 255));
            var rules = new ResourceOptions { Download = "exe:Downloader.exe;title:Large File", Build = "exe:Compiler", Render = "title:Render" };
            // The Render slot starts as null and no call here sets it, so it stays null.
            var matches = new bool?[] { false, false, null };
            // Exe rules ignore case and a ".exe" suffix, but "Compiler" does not match
            // "compiler-helper", so they match the whole name.
            ResourceMonitor.MatchTasks(rules, "downloader", "", matches);
            // Title rules match a part of the title in any case; a slot already set true is not
            // reset by a later miss.
            ResourceMonitor.MatchTasks(rules, "compiler-helper", "A LARGE FILE - 2%", matches);
            Assert.Equal(new bool?[] { true, false, null }, matches);
            // A null title is accepted, and the uppercase process name still matches the Build
            // rule.
            ResourceMonitor.MatchTasks(rules, "COMPILER", null, matches);
            Assert.Equal(new bool?[] { true, true, null }, matches);
        }

        [Fact]
        public void SampleReturnsWhatThisMachineCanReadWithoutThrowing()
        {
            // Using this process's own name as the download rule makes the first slot true on any
            // machine, while the unset Build and Render rules stay null.
            var options = new ResourceOptions { VolumeLink = true, Download = "exe:" + System.Diagnostics.Process.GetCurrentProcess().ProcessName };
            ResourceSample sample = new ResourceMonitor().Sample(options, false);
            Assert.NotNull(sample);
            Assert.Equal(new bool?[] { true, null, null }, sample.Tasks);
        }
    }
}
