/*
 * Loads localised key=value labels from an embedded resource once, when the type initialises, and
 * builds settings-menu labels from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace MiriTro {
  // Localised appearance labels, read from an embedded key=value resource.
  internal static class AppearanceText {
    static readonly Dictionary<string, string> text;

    static AppearanceText() {
      text = new Dictionary<string, string>(StringComparer.Ordinal);
      using (StreamReader reader = new StreamReader(typeof(AppearanceText).Assembly.GetManifestResourceStream("appearance.zh-CN.txt"))) {
        string line;
        while ((line = reader.ReadLine()) != null) {
          int split = line.IndexOf('=');
          // Splits at the first '=', so values may contain '='; lines with no '=' or an empty key
          // are skipped, and a later duplicate key overwrites an earlier one.
          if (split > 0) text[line.Substring(0, split)] = line.Substring(split + 1);
        }
      }
    }

    internal static string Get(string key) { return text[key]; }
  }

  // Settings menu row. Label is the displayed text; Entry carries the appearance.
  internal sealed class AppearanceChoice {
    internal readonly AppearanceEntry Entry;
    public string Label { get; private set; }

    internal AppearanceChoice(AppearanceEntry entry, bool active) {
      Entry = entry;
      // ActiveChoice is a format string that receives the name as {0} when this row is the active
      // appearance.
      Label = active ? string.Format(AppearanceText.Get("ActiveChoice"), entry.Name) : entry.Name;
    }
  }
}
