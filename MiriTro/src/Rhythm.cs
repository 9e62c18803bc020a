/*
 * Loads display strings for the day-rhythm feature from an embedded resource, and holds the rhythm
 * options: which events trigger greetings, a cooldown, night opacity and five period boundaries in
 * minutes after midnight. Read applies one settings key at a time and ignores values it cannot
 * parse, so defaults survive. Write emits the same keys as key=value lines that Read accepts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
namespace MiriTro {
static class RhythmText {
	static readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.Ordinal);
	static RhythmText() {
		using (var stream = new StreamReader(typeof(RhythmText).Assembly.GetManifestResourceStream("rhythm.zh-CN.txt"))) {
			string line;
			// Lines without '=' or starting with '=' are skipped, a value may itself contain '=',
			// and a repeated key keeps its last value.
			while ((line = stream.ReadLine()) != null) { int split = line.IndexOf('='); if (split > 0) Values[line.Substring(0, split)] = line.Substring(split + 1); }
		}
	}
	/// <summary>
	/// A key missing from the resource throws from the dictionary indexer.
	/// </summary>
	internal static string Get(string key) { return Values[key]; }
}
sealed class RhythmOptions {
	internal bool Enabled;
	internal bool Greetings = true, OnStart = true, OnPeriod = true, OnUnlock = true, Calendar = true, Sleep = true;
	internal RhythmTemplate Template;
	internal int Cooldown = 60;
	internal int NightOpacity = 72;
	/// <summary>
	/// With the Custom template the user's list is returned. Otherwise the preset at the template's
	/// index is returned.
	/// </summary>
	internal int[] Boundaries { get { return Template == RhythmTemplate.Custom ? Custom : Presets[(int)Template]; } }
	internal int[] Custom = (int[])Presets[0].Clone();
	static readonly int[][] Presets = { new[] { 6 * 60, 9 * 60, 12 * 60, 18 * 60, 22 * 60 }, new[] { 5 * 60, 7 * 60 + 30, 11 * 60 + 30, 17 * 60, 21 * 60 }, new[] { 9 * 60, 11 * 60, 13 * 60, 19 * 60, 30 } };
	internal DayPeriod PeriodAt(DateTime local) {
		// Picks the boundary passed most recently, counting backwards around midnight. With the
		// first preset at 10:00 (600), the distances are 240, 60, 1320, 960 and 720, so period 1
		// wins.
		var now = local.Hour * 60 + local.Minute; var best = 1440; var period = 0; var values = Boundaries;
		for (var i = 0; i < values.Length; i++) { var passed = (1440 + now - values[i]) % 1440; if (passed < best) { best = passed; period = i; } }
		return (DayPeriod)period;
	}
	internal static bool TryBoundaries(string[] parts, out int[] values) {
		values = null; if (parts.Length != 5) return false; var minutes = new int[5];
		for (var i = 0; i < 5; i++) { DateTime parsed; if (!DateTime.TryParseExact(parts[i].Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) return false; minutes[i] = parsed.Hour * 60 + parsed.Minute; }
		// Each gap runs from a time to the next one around the clock. Equal times give a gap of 0
		// and are rejected. Only times in cyclic ascending order sum to exactly 1440, so a list
		// that is out of order sums to a larger multiple and fails.
		var sum = 0; for (var i = 0; i < 5; i++) { var gap = (1440 + minutes[(i + 1) % 5] - minutes[i]) % 1440; if (gap == 0) return false; sum += gap; }
		if (sum != 1440) return false; values = minutes; return true;
	}
	internal static string FormatTime(int minute) { return new TimeSpan(0, minute, 0).ToString("hh\\:mm", CultureInfo.InvariantCulture); }
	internal void Read(string key, string value) {
		bool flag; int number; int[] custom;
		if (bool.TryParse(value, out flag)) switch (key) { case "rhythm.enabled": Enabled = flag; break; case "rhythm.greetings": Greetings = flag; break; case "rhythm.start": OnStart = flag; break; case "rhythm.period": OnPeriod = flag; break; case "rhythm.unlock": OnUnlock = flag; break; case "rhythm.calendar": Calendar = flag; break; case "rhythm.sleep": Sleep = flag; break; }
		// Template accepts only 0 to 3. Cooldown is clamped to 10 to 240 and opacity to 40 to 100,
		// so 5 becomes 10.
		if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) switch (key) { case "rhythm.template": if (number >= 0 && number <= 3) Template = (RhythmTemplate)number; break; case "rhythm.cooldown": Cooldown = Math.Max(10, Math.Min(240, number)); break; case "rhythm.opacity": NightOpacity = Math.Max(40, Math.Min(100, number)); break; }
		if (key == "rhythm.custom") { if (TryBoundaries(value.Split(','), out custom)) Custom = custom; }
	}
	/// <summary>
	/// Booleans are written as True or False, which bool.TryParse reads back. Custom times are
	/// written as comma-separated HH:mm, the format TryBoundaries parses.
	/// </summary>
	internal void Write(List<string> lines) { lines.AddRange(new[] { "rhythm.enabled=" + Enabled, "rhythm.greetings=" + Greetings, "rhythm.start=" + OnStart, "rhythm.period=" + OnPeriod, "rhythm.unlock=" + OnUnlock, "rhythm.calendar=" + Calendar, "rhythm.sleep=" + Sleep, "rhythm.template=" + (int)Template, "rhythm.cooldown=" + Cooldown, "rhythm.opacity=" + NightOpacity, "rhythm.custom=" + string.Join(",", Array.ConvertAll(Custom, FormatTime)) }); }
}
}
