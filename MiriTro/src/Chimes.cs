/*
 * Synthesises five short two-note tones once, as cached 24 kHz mono 16-bit WAV byte arrays, and
 * plays them through a SoundPlayer. CreateSounds mixes each melody with AddNote, normalises its
 * loudness and hands it to Encode. Wave copies a cached array and scales its samples by volume. An
 * instance remembers the last pattern so that NextPattern never picks it twice running, and it
 * owns the player and its backing stream until the next Play or Dispose.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Media;

namespace MiriTro {
  // Five mildly different soft notification tones, synthesised deterministically in memory.
  internal sealed class Chimes : IDisposable {
    internal const int PatternCount = 5;
    const int SampleRate = 24000;
    readonly Random random;
    SoundPlayer player;
    MemoryStream sample;
    int previous = -1;
    /// <summary>
    /// Built once when the type initialises and shared by every instance; Wave only ever works on a
    /// clone of these arrays.
    /// </summary>
    static readonly byte[][] sounds = CreateSounds();

    public Chimes() : this(new Random()) {
    }

    internal Chimes(Random random) {
      this.random = random;
    }

    internal int NextPattern() {
      // After a first play this draws from four slots and shifts any draw at or above the last
      // pattern up by one, which skips it while keeping the other four equally likely: after 2,
      // draws 0, 1, 2 and 3 become 0, 1, 3 and 4.
      int pattern = random.Next(previous < 0 ? PatternCount : PatternCount - 1);
      if (previous >= 0 && pattern >= previous) ++pattern;
      previous = pattern;
      return pattern;
    }

    sealed class Timbre {
      /// <summary>
      /// Decay is an exponential fade rate per second, Second and Third weight the second and third
      /// harmonics, and Bend is the frequency ratio reached at the note's end.
      /// </summary>
      internal readonly double Decay, Second, Third, Bend;

      internal Timbre(double decay, double second, double third, double bend) {
        Decay = decay;
        Second = second;
        Third = third;
        Bend = bend;
      }
    }

    sealed class Note {
      internal readonly double Frequency, Start, Duration;
      internal readonly Timbre Voice;

      internal Note(double frequency, double start, double duration, Timbre voice) {
        Frequency = frequency;
        Start = start;
        Duration = duration;
        Voice = voice;
      }
    }

    static byte[][] CreateSounds() {
      byte[][] result = new byte[PatternCount][];
      Timbre soft = new Timbre(12, .19, .035, 1), singing = new Timbre(19, .34, .10, 1), pluck = new Timbre(15, .045, 0, 1.42), bell = new Timbre(11, .08, .015, 1);
      Note[][] melodies = {
        new[] { new Note(783.99, 0, .24, soft), new Note(1046.50, .075, .25, soft) },
        new[] { new Note(587.33, 0, .25, singing), new Note(880, .045, .20, singing) },
        new[] { new Note(440, 0, .14, pluck), new Note(659.25, .10, .16, pluck) },
        new[] { new Note(659.25, 0, .29, bell), new Note(987.77, .085, .28, soft) },
        new[] { new Note(880, 0, .22, bell), new Note(659.25, .085, .25, bell) }
      };
      for (int pattern = 0; pattern < melodies.Length; ++pattern) {
        double[] samples = new double[(int)(SampleRate * .38)];
        foreach (Note note in melodies[pattern]) AddNote(samples, note);
        double peak = 0, energy = 0;
        foreach (double sample in samples) {
          peak = Math.Max(peak, Math.Abs(sample));
          energy += sample * sample;
        }
        // RMS aims at 0.095 of full scale, while the peak cap holds the loudest sample to 0.48,
        // about 15728 once Encode multiplies by 32767.
        double rms = Math.Sqrt(energy / samples.Length);
        // Keep distinct voices perceptually balanced without clipping the brightest patterns.
        double gain = Math.Min(.095 / rms, .48 / peak);
        result[pattern] = Encode(samples, gain);
      }
      return result;
    }

    static void AddNote(double[] samples, Note note) {
      int start = (int)(note.Start * SampleRate), count = (int)(note.Duration * SampleRate);
      for (int index = 0; index < count && start + index < samples.Length; ++index) {
        double t = index / (double)SampleRate;
        // Attack rises over 9 ms (216 samples) on a smoothstep curve, and release falls, squared,
        // over the last 1080 samples (45 ms); both are zero at the note's edges, so every note
        // starts and ends in silence.
        double attack = Math.Min(t / .009, 1), release = Math.Min((count - 1 - index) / 1080.0, 1);
        double envelope = attack * attack * (3 - 2 * attack) * Math.Exp(-t * note.Voice.Decay) * release * release;
        // Small downward bend gives a cleaner bell character without adding noise or long fade-outs.
        double phase = 2 * Math.PI * note.Frequency * (t + (note.Voice.Bend - 1) * t * t / (2 * note.Duration));
        double value = Math.Sin(phase) + note.Voice.Second * Math.Sin(2 * phase) + note.Voice.Third * Math.Sin(3 * phase);
        samples[start + index] += envelope * value;
      }
    }

    static byte[] Encode(double[] samples, double gain) {
      using (MemoryStream stream = new MemoryStream())
      using (BinaryWriter writer = new BinaryWriter(stream)) {
        writer.Write(0x46464952); // RIFF
        writer.Write(36 + samples.Length * sizeof(short));
        writer.Write(0x45564157); // WAVE
        writer.Write(0x20746d66); // fmt
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(SampleRate);
        writer.Write(SampleRate * sizeof(short));
        writer.Write((short)sizeof(short));
        writer.Write((short)(sizeof(short) * 8));
        writer.Write(0x61746164); // data
        writer.Write(samples.Length * sizeof(short));
        foreach (double sample in samples) writer.Write((short)Math.Round(sample * gain * short.MaxValue));
        writer.Flush();
        return stream.ToArray();
      }
    }

    public static byte[] Wave(int volume, int pattern) {
      int index = pattern % PatternCount;
      // C# remainders keep the dividend's sign, so -1 % 5 = -1 is shifted to 4.
      if (index < 0) index += PatternCount;
      // Cloning keeps scaling away from the shared cache; the copy is rewritten in place.
      byte[] wave = (byte[])sounds[index].Clone();
      // Volume is clamped to 0–100 and curved: 50 gives 0.5^1.28 ≈ 0.41, 100 gives 1, and 0 or any
      // negative volume zeroes every sample.
      double gain = Math.Pow(Math.Max(0, Math.Min(100, volume)) / 100.0, 1.28);
      for (int offset = 44; offset < wave.Length; offset += sizeof(short)) {
        short value = (short)Math.Round(BitConverter.ToInt16(wave, offset) * gain);
        wave[offset] = (byte)(value & 0xff);
        wave[offset + 1] = (byte)((value >> 8) & 0xff);
      }
      return wave;
    }

    public void Play(int volume) {
      Play(volume, NextPattern());
    }

    public void Play(int volume, int pattern) {
      try {
        Dispose();
        if (volume <= 0) return;
        previous = pattern % PatternCount;
        if (previous < 0) previous += PatternCount;
        // The stream stays in a field because SoundPlayer.Play returns at once and keeps playing
        // in the background; Dispose releases it.
        sample = new MemoryStream(Wave(volume, previous));
        player = new SoundPlayer(sample);
        player.Load();
        player.Play();
      } catch (InvalidOperationException) { Dispose(); } catch (Win32Exception) { Dispose(); }
    }

    public void Dispose() {
      if (player != null) {
        try { player.Stop(); } catch (InvalidOperationException) { }
        player.Dispose();
        player = null;
      }
      if (sample != null) {
        sample.Dispose();
        sample = null;
      }
    }
  }
}
