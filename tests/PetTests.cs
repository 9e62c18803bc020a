/*
 * Checks four small pet behaviours: click greetings chosen by time of day, synthesized chime wave
 * bytes, chime pattern choice, and validation of appearance ids. Greetings and chime patterns take
 * an injected Random with a fixed seed, so each random sequence and every assertion on it comes
 * out the same on every run.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace MiriTro.Tests
{
    public class PetTests
    {
        [Fact]
        public void ClickGreetingsNeverRepeatAndOfferThePeriodsOwnLines()
        {
            // Seed 7 makes the run of 80 picks fixed.
            var greetings = new ClickGreetings(new Random(7));
            // The hour is 19:00, and every line drawn must come from the Evening pool.
            var evening = new DateTime(2026, 3, 4, 19, 0, 0);
            var seen = new HashSet<string>();
            string previous = null;
            // Eighty draws from a fixed seed are enough for every line in the pool to show up,
            // which the count check after the loop relies on.
            for (int i = 0; i < 80; i++)
            {
                string line = greetings.Next(evening, null);
                Assert.NotEqual(previous, line);
                Assert.Contains(line, ClickGreetingText.Choices(DayPeriod.Evening));
                seen.Add(line);
                previous = line;
            }
            // Together with the Contains check inside the loop, equal counts mean every evening
            // line is reachable and no other line is drawn.
            Assert.Equal(ClickGreetingText.Choices(DayPeriod.Evening).Count, seen.Count);
            // The pool mixes lines written for one period with shared lines; at least one must
            // belong to Evening and none to Dawn.
            Assert.Contains(seen, line => ClickGreetingText.IsSpecific(DayPeriod.Evening, line));
            Assert.DoesNotContain(seen, line => ClickGreetingText.IsSpecific(DayPeriod.Dawn, line));
        }

        [Fact]
        public void ChimesAreMonoPcm16AndFollowTheVolume()
        {
            // Volume 100, 30 and 0 give three amplitudes to compare; the second argument is held
            // at 2 except in the two calls that test out-of-range input.
            byte[] loud = Chimes.Wave(100, 2), quiet = Chimes.Wave(30, 2), silent = Chimes.Wave(0, 2);
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(loud, 0, 4));
            // In the 44-byte WAV header, offset 22 holds the channel count, 24 the sample rate, 34
            // the bits per sample and 40 the data size.
            Assert.Equal(1, BitConverter.ToInt16(loud, 22));
            Assert.Equal(24000, BitConverter.ToInt32(loud, 24));
            Assert.Equal(16, BitConverter.ToInt16(loud, 34));
            // A data size of the whole length minus 44 means nothing follows the samples and no
            // extra chunks are present.
            Assert.Equal(loud.Length - 44, BitConverter.ToInt32(loud, 40));
            // A negative second argument gives the same bytes as 2, and below a volume of 250
            // gives the same bytes as 100, so both inputs are clamped.
            Assert.Equal(loud, Chimes.Wave(100, -3));
            Assert.True(Peak(loud) > Peak(quiet) && Peak(quiet) > 0);
            Assert.Equal(0, Peak(silent));
            Assert.Equal(loud, Chimes.Wave(250, 2));
        }

        /// <summary>
        /// Reads 16-bit little-endian samples after the header and returns the largest magnitude;
        /// casting to int before Math.Abs avoids the overflow short.MinValue would cause.
        /// </summary>
        static int Peak(byte[] wave)
        {
            int peak = 0;
            for (int offset = 44; offset < wave.Length; offset += 2)
            {
                peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(wave, offset)));
            }
            return peak;
        }

        [Fact]
        public void ChimePatternsNeverRepeatInARow()
        {
            var chimes = new Chimes(new Random(9));
            var seen = new HashSet<int>();
            // The first pattern is drawn before the loop so the first comparison already has a
            // predecessor.
            int previous = chimes.NextPattern();
            for (int i = 0; i < 100; i++)
            {
                int next = chimes.NextPattern();
                Assert.NotEqual(previous, next);
                Assert.InRange(next, 0, Chimes.PatternCount - 1);
                seen.Add(next);
                previous = next;
            }
            // With seed 9, one hundred draws reach every pattern index at least once.
            Assert.Equal(Chimes.PatternCount, seen.Count);
        }

        [Fact]
        public void AppearanceIdsNeedAGuidAndACleanName()
        {
            // A valid id is 32 hex digits, a hyphen and a non-empty name.
            string guid = Guid.NewGuid().ToString("N");
            Assert.True(AppearanceCatalog.IsId(guid + "-小猫"));
            // Rejected in turn: an empty name, an underscore separator, a trailing space, a slash,
            // a 65-character name and a built-in style id.
            Assert.False(AppearanceCatalog.IsId(guid + "-"));
            Assert.False(AppearanceCatalog.IsId(guid + "_小猫"));
            Assert.False(AppearanceCatalog.IsId(guid + "-Cat "));
            Assert.False(AppearanceCatalog.IsId(guid + "-a/b"));
            Assert.False(AppearanceCatalog.IsId(guid + "-" + new string('a', 65)));
            Assert.False(AppearanceCatalog.IsId("builtin:fox"));
            // Replacing every copy of the first digit with 'g' leaves the length right but puts a
            // non-hex character in the GUID part.
            Assert.False(AppearanceCatalog.IsId(guid.Replace(guid[0], 'g') + "-小猫"));
        }
    }
}
