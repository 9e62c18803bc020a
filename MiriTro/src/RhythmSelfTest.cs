/*
 * Exercises the day rhythm and the click greetings and throws at the first broken expectation. It
 * round-trips the rhythm settings through a settings file under root, checks period boundaries
 * across midnight, drives RhythmEngine through its triggers, expiry and cooldown on a fixed
 * weekday, samples ClickGreetings, and finally edits and saves the real settings window through
 * its controls after rendering it to an image.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace MiriTro
{
    /// <summary>
    /// Each stage builds its own objects from one settings path and fixed seeds, so every run
    /// expects the same outcomes. Several Config instances read that one file, and a check passes
    /// only if earlier saves reached the file. The RhythmEngine checks depend on call order:
    /// Reconfigure, Step, Delivered, Lock and Unlock set up the state that the next Expect reads.
    /// Steps keep the wall time fixed and move only the elapsed time, so expiry and cooldown are
    /// measured on that second clock.
    /// </summary>
    internal static class RhythmSelfTest
    {
        /// <summary>
        /// Stops the run at the first false check by throwing InvalidOperationException with the
        /// reason text.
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
            Directory.CreateDirectory(root);
            string path = Path.Combine(root, "settings.txt");
            // The file holds only a volume key, so every rhythm value loads as a default; the
            // final Volume check then shows that saving rhythm settings keeps unrelated keys.
            File.WriteAllText(path, "volume=0\r\n");
            var settings = new Config(path);
            Expect(!settings.Rhythm.Enabled, "rhythm greetings are off by default");
            settings.Rhythm = new RhythmOptions { Enabled = true, OnUnlock = false, Template = RhythmTemplate.Custom,
                Custom = new[] { 7 * 60, 10 * 60, 12 * 60, 19 * 60, 23 * 60 + 30 }, Cooldown = 15, NightOpacity = 55 };
            Expect(settings.TrySave(), "rhythm settings save");
            RhythmOptions loaded = new Config(path).Rhythm;
            // OnStart is not set in the initializer above, so the round trip also expects it to
            // default to true.
            Expect(loaded.Enabled && !loaded.OnUnlock && loaded.OnStart && loaded.Template == RhythmTemplate.Custom &&
                loaded.Custom.SequenceEqual(settings.Rhythm.Custom) && loaded.Cooldown == 15 && loaded.NightOpacity == 55 &&
                new Config(path).Volume == 0, "rhythm settings round trip");

            // The night-owl preset starts its night at 00:30, so the evening runs past midnight.
            var owl = new RhythmOptions { Template = RhythmTemplate.NightOwl };
            Expect(owl.PeriodAt(new DateTime(2026, 3, 4, 0, 10, 0)) == DayPeriod.Evening &&
                owl.PeriodAt(new DateTime(2026, 3, 4, 0, 30, 0)) == DayPeriod.Night &&
                owl.PeriodAt(new DateTime(2026, 3, 4, 8, 59, 0)) == DayPeriod.Night, "a boundary past midnight wraps the period");

            // 4 March 2026 is a Wednesday, so no calendar line replaces the period greeting.
            var options = new RhythmOptions { Enabled = true };
            var morning = new DateTimeOffset(new DateTime(2026, 3, 4, 10, 0, 0));
            var night = new RhythmEngine(new Random(2));
            night.Reconfigure(true);
            // Thirteen hours after 10:00 is 23:00, which the default options must treat as night,
            // with no greeting queued.
            night.Step(options, morning.AddHours(13), TimeSpan.Zero, 0, false);
            Expect(night.Pending == null && night.IsNight(options), "night with sleep gives no greeting");

            var engine = new RhythmEngine(new Random(3));
            engine.Reconfigure(true);
            engine.Step(options, morning, TimeSpan.Zero, 0, false);
            Expect(RhythmText.Get("Day").Split('|').Contains(engine.Pending), "start greeting uses the period line");
            // The wall time stays at 10:00 and only the elapsed time moves, so expiry is measured
            // on that clock: still pending at 19 seconds, dropped at 20.
            engine.Step(options, morning, TimeSpan.FromSeconds(19), 0, false);
            Expect(engine.Pending != null, "pending greeting waits for delivery");
            engine.Step(options, morning, TimeSpan.FromSeconds(20), 0, false);
            Expect(engine.Pending == null, "pending greeting expires after 20 seconds");

            // Reconfigure(true) lets the same engine queue a start greeting again, and Delivered
            // at one minute starts the cooldown.
            engine.Reconfigure(true);
            engine.Step(options, morning, TimeSpan.FromMinutes(1), 0, false);
            engine.Delivered(morning, TimeSpan.FromMinutes(1));
            engine.Lock();
            engine.Step(options, morning, TimeSpan.FromMinutes(2), 0, true);
            engine.Unlock();
            engine.Step(options, morning, TimeSpan.FromMinutes(3), 0, false);
            // The unlock comes two minutes after delivery, so the default cooldown must be longer
            // than that.
            Expect(engine.Pending == null, "unlock inside the cooldown stays quiet");
            engine.Unlock();
            // Unlock is called again because the earlier unlock was taken while still in the
            // cooldown; 62 minutes is 61 minutes after delivery.
            engine.Step(options, morning, TimeSpan.FromMinutes(62), 0, false);
            Expect(engine.Pending != null, "unlock after the cooldown greets again");
            engine.Delivered(morning, TimeSpan.FromMinutes(62));
            // At 11:59 and then 12:00, 68 minutes after the last delivery, the step at noon must
            // queue a Noon line.
            engine.Step(options, morning.AddHours(1).AddMinutes(59), TimeSpan.FromMinutes(130), 0, false);
            engine.Step(options, morning.AddHours(2), TimeSpan.FromMinutes(131), 0, false);
            Expect(RhythmText.Get("Noon").Split('|').Contains(engine.Pending), "period change greets with the new period");
            // A fresh engine stands for a restart four minutes after the last saved greeting.
            var restarted = new RhythmEngine(new Random(5));
            restarted.Reconfigure(true);
            // The fourth argument holds UTC ticks of a greeting four minutes earlier, which a
            // fresh engine must honour as the start of its cooldown.
            restarted.Step(options, morning, TimeSpan.Zero, morning.UtcDateTime.AddMinutes(-4).Ticks, false);
            Expect(restarted.Pending == null, "a greeting saved before the restart keeps the cooldown");

            var greetings = new ClickGreetings(new Random(4));
            var noon = new DateTime(2026, 3, 4, 12, 30, 0);
            string previous = null;
            bool specific = false;
            // Sixty draws at 12:30 with seed 4 check both rules: no line repeats the one just
            // before, and at least one line belongs to Noon.
            for (int i = 0; i < 60; i++)
            {
                string line = greetings.Next(noon, options);
                Expect(line != previous, "click greetings never repeat the previous line");
                specific |= ClickGreetingText.IsSpecific(DayPeriod.Noon, line);
                previous = line;
            }
            Expect(specific, "click greetings offer the period's own lines");

            var pet = new Pet(new Config(path), startup, false);
            // The window gets its own Config, and the checks read a new Config from the file, so
            // they see only what Save wrote.
            var window = new RhythmSettings(pet, new Config(path));
            var surface = (FrameworkElement)window.Content;
            CheckBox unlock = ResourceSelfTest.Find<CheckBox>(surface, box => Equals(box.Content, RhythmText.Get("OnUnlock")));
            ComboBox template = ResourceSelfTest.Find<ComboBox>(surface, box => AutomationProperties.GetName(box) == RhythmText.Get("Template"));
            TextBox dawn = ResourceSelfTest.Find<TextBox>(surface, box => AutomationProperties.GetName(box) == RhythmText.Get("StartDawn"));
            TextBox cooldown = ResourceSelfTest.Find<TextBox>(surface, box => AutomationProperties.GetName(box) == RhythmText.Get("Cooldown"));
            Button save = ResourceSelfTest.Find<Button>(surface, button => Equals(button.Content, RhythmText.Get("Save")));
            // 07:00 comes from the custom boundary 7 * 60 saved above.
            Expect(unlock != null && template != null && dawn != null && cooldown != null && save != null && dawn.Text == "07:00",
                "rhythm settings show triggers, template times and cooldown");
            template.SelectedIndex = (int)RhythmTemplate.Standard;
            Expect(dawn.Text == "06:00" && !dawn.IsEnabled, "a preset shows its own times read-only");
            // Switching back to Custom restores the kept custom times before dawn is edited.
            template.SelectedIndex = (int)RhythmTemplate.Custom;
            dawn.Text = "06:45";
            cooldown.Text = "5";
            // RaiseEvent runs the Click handlers without showing the window; a cooldown of 5 is
            // below the allowed 10 to 240, so the handler returns early and the window stays open.
            save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Expect(new Config(path).Rhythm.Cooldown == 15, "an out-of-range cooldown is refused");
            cooldown.Text = "30";
            unlock.IsChecked = true;
            // The render captures the edited but unsaved controls.
            SelfTest.Snap(surface, 410, 760, Path.Combine(root, "rhythm-settings-render.png"));
            save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            RhythmOptions saved = new Config(path).Rhythm;
            Expect(saved.Enabled && saved.OnUnlock && saved.Cooldown == 30 && saved.Template == RhythmTemplate.Custom &&
                saved.Custom[0] == 6 * 60 + 45, "rhythm settings save through their controls");
            // Neither window is shown, and both are closed so the run leaves nothing open.
            window.Close();
            pet.Close();
        }
    }
}
