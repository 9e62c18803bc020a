/*
 * Tests the greeting rhythm. RhythmEngine.Step takes options, local time, elapsed time, saved UTC
 * ticks of the last greeting and a locked flag, and leaves any greeting due in Pending until
 * Delivered is called or it expires. Lock, Unlock and a change of period raise new greetings,
 * cooldown and night sleep hold them back, and RhythmOptions maps clock times to day periods and
 * reads and writes rhythm.* lines. The Started helper gives each test an engine that has already
 * taken its first step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace MiriTro.Tests
{
    public class RhythmTests
    {
        // 4 March 2026 is a Wednesday, 7 March a Saturday.
        static readonly DateTimeOffset Morning = new DateTimeOffset(new DateTime(2026, 3, 4, 10, 0, 0));

        /// <summary>
        /// Text entries hold alternatives split by '|', so a line counts if it is any one of them;
        /// a null Pending never matches.
        /// </summary>
        static bool Is(string key, string line)
        {
            return line != null && RhythmText.Get(key).Split('|').Contains(line);
        }

        /// <summary>
        /// Seed 1 fixes which alternative is chosen, and a savedUtc of 0 means no greeting was
        /// saved.
        /// </summary>
        static RhythmEngine Started(RhythmOptions options, DateTimeOffset local, long savedUtc = 0)
        {
            var engine = new RhythmEngine(new Random(1));
            engine.Reconfigure(true);
            engine.Step(options, local, TimeSpan.Zero, savedUtc, false);
            return engine;
        }

        [Fact]
        public void StartGreetsOnceADayAndUnlockAndPeriodChangeGreetAgain()
        {
            var options = new RhythmOptions { Enabled = true, Cooldown = 10 };
            RhythmEngine engine = Started(options, Morning);
            Assert.True(Is("Day", engine.Pending));
            Assert.False(engine.IsNight(options));
            engine.Delivered(Morning, TimeSpan.Zero);
            // Reconfigure and a step half an hour later give nothing new, because the start
            // greeting has already been given that day.
            engine.Reconfigure(true);
            engine.Step(options, Morning.AddMinutes(30), TimeSpan.FromMinutes(30), 0, false);
            Assert.Null(engine.Pending);
            // Lock then Unlock at 31 minutes greets again, since the 10-minute cooldown has
            // passed.
            engine.Lock();
            engine.Unlock();
            engine.Step(options, Morning.AddMinutes(31), TimeSpan.FromMinutes(31), 0, false);
            Assert.True(Is("Day", engine.Pending));
            engine.Delivered(Morning, TimeSpan.FromMinutes(31));
            // By two hours on, the clock is in Noon, and the change of period brings its own
            // greeting.
            engine.Step(options, Morning.AddHours(2), TimeSpan.FromMinutes(120), 0, false);
            Assert.True(Is("Noon", engine.Pending));
            Assert.Equal(DayPeriod.Noon, engine.Period);
        }

        [Fact]
        public void LockedOrSleepingAtNightGivesNoGreetingAndDropsTheTrigger()
        {
            var options = new RhythmOptions { Enabled = true };
            var engine = new RhythmEngine(new Random(1));
            engine.Reconfigure(true);
            // Being locked on the first step drops the start greeting, and an unlocked step a
            // second later does not bring it back.
            engine.Step(options, Morning, TimeSpan.Zero, 0, true);
            engine.Step(options, Morning, TimeSpan.FromSeconds(1), 0, false);
            Assert.Null(engine.Pending);
            // Thirteen hours after 10:00 is 23:00, a night hour, and with Sleep on by default
            // nothing is greeted.
            RhythmEngine night = Started(options, Morning.AddHours(13));
            Assert.Null(night.Pending);
            Assert.True(night.IsNight(options));
            // The options object is changed in place, so this engine starts with Sleep off and
            // gets a Night line.
            options.Sleep = false;
            Assert.True(Is("Night", Started(options, Morning.AddHours(13)).Pending));
        }

        [Fact]
        public void CooldownCountsFromTheSavedUtcTimeAndAPendingLineExpires()
        {
            var options = new RhythmOptions { Enabled = true, Calendar = false, Cooldown = 10 };
            // A cooldown of 10 minutes blocks a greeting saved 4 minutes ago; one saved 2 hours
            // ago, on the same day, also gives none.
            Assert.Null(Started(options, Morning, Morning.UtcDateTime.AddMinutes(-4).Ticks).Pending);
            Assert.Null(Started(options, Morning, Morning.UtcDateTime.AddHours(-2).Ticks).Pending);
            // A greeting saved a day ago allows a new one, and so does a saved time 5 minutes in
            // the future.
            Assert.NotNull(Started(options, Morning, Morning.UtcDateTime.AddDays(-1).Ticks).Pending);
            Assert.NotNull(Started(options, Morning, Morning.UtcDateTime.AddMinutes(5).Ticks).Pending);
            RhythmEngine engine = Started(options, Morning);
            // A pending line lasts just under 20 seconds of elapsed time: it is still there at
            // 19.9 and gone at 20.
            engine.Step(options, Morning, TimeSpan.FromSeconds(19.9), 0, false);
            Assert.NotNull(engine.Pending);
            engine.Step(options, Morning, TimeSpan.FromSeconds(20), 0, false);
            Assert.Null(engine.Pending);
        }

        [Fact]
        public void CalendarLineReplacesOnlyTheDaysFirstGreeting()
        {
            var options = new RhythmOptions { Enabled = true, Cooldown = 10 };
            // Three days after the Morning fixture is a Saturday, so the day's first greeting is
            // the Weekend line.
            DateTimeOffset saturday = Morning.AddDays(3);
            RhythmEngine engine = Started(options, saturday);
            Assert.True(Is("Weekend", engine.Pending));
            engine.Delivered(saturday, TimeSpan.Zero);
            // Unlock with no Lock before it still counts, and 11 minutes is past the cooldown, so
            // a plain Day line follows.
            engine.Unlock();
            engine.Step(options, saturday, TimeSpan.FromMinutes(11), 0, false);
            Assert.True(Is("Day", engine.Pending));
            // Morning on the first day of a year gives the NewYear line.
            Assert.True(Is("NewYear", Started(options, new DateTimeOffset(new DateTime(2028, 1, 1, 10, 0, 0))).Pending));
        }

        [Fact]
        public void RecoveryGreetsWithTheWelcomeLineEvenWhenAlreadyGreeted()
        {
            var options = new RhythmOptions { Enabled = true, OnStart = false, Cooldown = 10 };
            var engine = new RhythmEngine(new Random(1));
            // The sixth argument marks a recovery: with no Reconfigure, OnStart off and a greeting
            // saved 30 minutes ago, a Recovered line is still pending and PendingRecovery is set.
            engine.Step(options, Morning, TimeSpan.Zero, Morning.UtcDateTime.AddMinutes(-30).Ticks, false, true);
            Assert.Contains(engine.Pending, SceneText.Get("Recovered").Split('|'));
            Assert.True(engine.PendingRecovery);
        }

        [Fact]
        public void PeriodsWrapPastMidnight()
        {
            var owl = new RhythmOptions { Template = RhythmTemplate.NightOwl };
            // For NightOwl, Evening runs until 00:29, Night from 00:30 to 08:59, and Dawn begins
            // at 09:00, so periods cross midnight.
            Assert.Equal(DayPeriod.Evening, owl.PeriodAt(new DateTime(2026, 3, 4, 0, 29, 0)));
            Assert.Equal(DayPeriod.Night, owl.PeriodAt(new DateTime(2026, 3, 4, 0, 30, 0)));
            Assert.Equal(DayPeriod.Night, owl.PeriodAt(new DateTime(2026, 3, 4, 8, 59, 0)));
            Assert.Equal(DayPeriod.Dawn, owl.PeriodAt(new DateTime(2026, 3, 4, 9, 0, 0)));
            var standard = new RhythmOptions();
            Assert.Equal(DayPeriod.Night, standard.PeriodAt(new DateTime(2026, 3, 4, 5, 59, 0)));
            Assert.Equal(DayPeriod.Dawn, standard.PeriodAt(new DateTime(2026, 3, 4, 6, 0, 0)));
        }

        [Fact]
        public void BoundariesMustBeFiveDistinctTimesInClockOrder()
        {
            int[] values;
            // Values are minutes after midnight, for example 23:30 is 23×60+30 = 1410; leading
            // spaces are trimmed, and the list may wrap past midnight once.
            Assert.True(RhythmOptions.TryBoundaries(new[] { "20:00", " 23:30", "01:00", "07:00", "12:00" }, out values));
            Assert.Equal(new[] { 1200, 1410, 60, 420, 720 }, values);
            // Refused in turn: a drop from 12:00 to 09:00, a repeated time, a single-digit hour
            // and only four times; after a failure the output is null.
            Assert.False(RhythmOptions.TryBoundaries(new[] { "06:00", "12:00", "09:00", "18:00", "22:00" }, out values));
            Assert.False(RhythmOptions.TryBoundaries(new[] { "06:00", "06:00", "12:00", "18:00", "22:00" }, out values));
            Assert.False(RhythmOptions.TryBoundaries(new[] { "6:00", "09:00", "12:00", "18:00", "22:00" }, out values));
            Assert.False(RhythmOptions.TryBoundaries(new[] { "06:00", "09:00", "12:00", "18:00" }, out values));
            Assert.Null(values);
        }

        [Fact]
        public void OptionsRoundTripAndClampWhatTheyRead()
        {
            var lines = new List<string>();
            new RhythmOptions { Enabled = true, Sleep = false, OnUnlock = false, Template = RhythmTemplate.Custom,
                Custom = new[] { 300, 600, 700, 1000, 1300 }, Cooldown = 45, NightOpacity = 50 }.Write(lines);
            // These lines come after the written ones and change nothing: template 4 leaves
            // Custom, and the out-of-order custom times are ignored.
            lines.AddRange(new[] { "rhythm.template=4", "rhythm.custom=06:00,05:00,12:00,18:00,22:00", "rhythm.greetings=yes" });
            var read = new RhythmOptions();
            foreach (string line in lines)
            {
                string[] fields = line.Split(new[] { '=' }, 2);
                read.Read(fields[0], fields[1]);
            }
            // Greetings was not set when writing, and it reads back true.
            Assert.True(read.Enabled && !read.Sleep && !read.OnUnlock && read.Greetings);
            Assert.Equal(RhythmTemplate.Custom, read.Template);
            Assert.Equal(new[] { 300, 600, 700, 1000, 1300 }, read.Boundaries);
            Assert.Equal(new[] { 45, 50 }, new[] { read.Cooldown, read.NightOpacity });
            // Values out of range are clamped on reading: a cooldown of 5 rises to 10 and an
            // opacity of 500 falls to 100.
            read.Read("rhythm.cooldown", "5");
            read.Read("rhythm.opacity", "500");
            Assert.Equal(new[] { 10, 100 }, new[] { read.Cooldown, read.NightOpacity });
        }
    }
}
