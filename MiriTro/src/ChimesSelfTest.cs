/*
 * Checks every cached chime for a valid 24 kHz mono PCM16 WAV header, a short length, headroom,
 * smooth edges, distinct waveforms, volume clamping and copy isolation. It then checks
 * NextPattern's no-repeat rule with a seeded Random. Expect throws InvalidOperationException
 * carrying the failed description at the first failure. As a result, result.txt, which lists
 * per-voice measurements, is written only when every check passes; the directory also receives
 * click-1.wav to click-5.wav at volume 65.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MiriTro {
  // Internal regression harness; not an installed runtime entry point.
  static class ChimesSelfTest {
    static void Expect(bool condition, string description) {
      if (!condition) throw new InvalidOperationException(description);
    }

    internal static void Run(string directory) {
      Directory.CreateDirectory(directory);
      List<string> results = new List<string>();
      List<byte[]> waves = new List<byte[]>();
      double minRms = double.MaxValue, maxRms = 0;

      for (int pattern = 0; pattern < Chimes.PatternCount; ++pattern) {
        byte[] wave = Chimes.Wave(100, pattern);
        // Counts the 16-bit samples after the 44-byte header, 9120 per pattern.
        int duration = (wave.Length - 44) / 2;
        Expect(Encoding.ASCII.GetString(wave, 0, 4) == "RIFF" && Encoding.ASCII.GetString(wave, 8, 4) == "WAVE" && Encoding.ASCII.GetString(wave, 36, 4) == "data", "audio has a PCM WAV header");
        Expect(BitConverter.ToInt32(wave, 4) == wave.Length - 8 && BitConverter.ToInt32(wave, 40) == wave.Length - 44, "audio header sizes match the data");
        // Offsets 20 to 34 hold the format code, channels, sample rate, byte rate, block align and
        // bits per sample, in the order Encode writes them.
        Expect(BitConverter.ToInt16(wave, 20) == 1 && BitConverter.ToInt16(wave, 22) == 1 && BitConverter.ToInt32(wave, 24) == 24000 && BitConverter.ToInt32(wave, 28) == 48000 && BitConverter.ToInt16(wave, 32) == 2 && BitConverter.ToInt16(wave, 34) == 16, "audio is 24 kHz mono PCM16");
        // 3600 to 12000 samples is 0.15 to 0.5 s at 24 kHz.
        Expect(duration >= 3600 && duration <= 12000, "click sound duration is short");

        long energy = 0;
        int peak = 0, maxStep = 0, previous = 0;
        for (int offset = 44; offset < wave.Length; offset += 2) {
          short sample = BitConverter.ToInt16(wave, offset);
          peak = Math.Max(peak, Math.Abs((int)sample));
          // previous starts at 0, so the first step also measures the jump from silence.
          maxStep = Math.Max(maxStep, Math.Abs(sample - previous));
          energy += (long)sample * sample;
          previous = sample;
        }
        double rms = Math.Sqrt(energy / (double)duration);
        minRms = Math.Min(minRms, rms);
        maxRms = Math.Max(maxRms, rms);
        // 15729 sits just above the 0.48 × 32767 ≈ 15728 cap that the gain in CreateSounds allows.
        Expect(peak > 3000 && peak <= 15729, "audio has gentle headroom and no clipping");
        Expect(maxStep < 5500, "audio has no abrupt sample jumps");
        Expect(BitConverter.ToInt16(wave, 44) == 0 && BitConverter.ToInt16(wave, wave.Length - 2) == 0, "audio starts and finishes at zero");
        Expect(!waves.Any(other => other.SequenceEqual(wave)), "each click sound has a distinct waveform");
        Expect(wave.SequenceEqual(Chimes.Wave(100, pattern)), "cached synthesis is deterministic");
        Expect(Chimes.Wave(-10, pattern).Skip(44).All(value => value == 0), "negative volume is silent");
        Expect(wave.SequenceEqual(Chimes.Wave(110, pattern)), "volume above 100 is clamped");

        foreach (int volume in new[] { 0, 25, 50, 75 }) {
          byte[] scaled = Chimes.Wave(volume, pattern);
          for (int offset = 44; offset < wave.Length; offset += 2) Expect(Math.Abs((int)BitConverter.ToInt16(scaled, offset)) <= Math.Abs((int)BitConverter.ToInt16(wave, offset)), "volume scales samples without overshoot");
        }
        waves.Add(wave);
        File.WriteAllBytes(Path.Combine(directory, "click-" + (pattern + 1) + ".wav"), Chimes.Wave(65, pattern));
        results.Add("Voice " + (pattern + 1) + " | duration=" + (duration / 24000.0).ToString("F2") + "s | peak=" + peak + " | RMS=" + rms.ToString("F1") + " | max step=" + maxStep);
      }

      // The loudest pattern's RMS must stay under 25 % above the quietest.
      Expect(maxRms / minRms < 1.25, "click sounds have balanced RMS loudness");
      Expect(Chimes.Wave(60, -1).SequenceEqual(Chimes.Wave(60, Chimes.PatternCount - 1)), "negative pattern indices wrap safely");
      // int.MinValue % 5 is -3, which wraps to 2, and int.MaxValue % 5 is 2; neither call may
      // throw.
      Expect(Chimes.Wave(60, int.MinValue).Length == Chimes.Wave(60, int.MaxValue).Length, "extreme pattern indices remain valid");
      byte[] cached = Chimes.Wave(100, 0);
      cached[44] = 255;
      Expect(Chimes.Wave(100, 0)[44] == 0, "callers cannot mutate the cached sound");

      // A fixed seed makes the 500-draw sequence identical on every run.
      using (Chimes chimes = new Chimes(new Random(412))) {
        HashSet<int> seen = new HashSet<int>();
        int previous = -1;
        for (int index = 0; index < 500; ++index) {
          int pattern = chimes.NextPattern();
          Expect(pattern >= 0 && pattern < Chimes.PatternCount && pattern != previous, "random sounds never repeat consecutively");
          seen.Add(pattern);
          previous = pattern;
        }
        Expect(seen.Count == Chimes.PatternCount, "random selection covers all voices");
        // Calling Dispose twice with Play(0) between checks that disposing can repeat and that
        // zero volume returns without playing.
        chimes.Dispose();
        chimes.Play(0);
        chimes.Dispose();
        chimes.Play(0);
      }

      results.Add("PASS: WAV format, headroom, fades, loudness, cache isolation, bounds, volume and no-repeat random selection.");
      File.WriteAllLines(Path.Combine(directory, "result.txt"), results);
    }
  }
}
