/*
 * Provides six built-in portraits, each with an id of the form builtin:<key>. Their localized
 * names come from AppearanceText, and their PNGs are embedded resources named portrait.<key>.png.
 * Load decodes each image once, freezes it and caches it by id ignoring case. Unknown ids and
 * missing resources give null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;

namespace MiriTro {
    internal static class BuiltInAppearances {
        internal static readonly string[] Keys = { "fox", "bunny", "niu", "witch", "cat", "bear" };
        private static readonly Dictionary<string, BitmapSource> images = new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Matches only builtin: plus one of Keys, ignoring case. Name and Load rely on this before
        /// Substring(8), which skips the eight characters of builtin:.
        /// </summary>
        internal static bool Contains(string id) { return Array.Exists(Keys, key => String.Equals(id, "builtin:" + key, StringComparison.OrdinalIgnoreCase)); }
        internal static IEnumerable<AppearanceEntry> Entries() {
            foreach (string key in Keys) { yield return new AppearanceEntry("builtin:" + key, AppearanceText.Get("Portrait_" + key)); }
        }
        /// <summary>
        /// Any id that is not built in gets the generic built-in label.
        /// </summary>
        internal static string Name(string id) { return !Contains(id) ? AppearanceText.Get("BuiltIn") : AppearanceText.Get("Portrait_" + id.Substring(8).ToLowerInvariant()); }
        internal static BitmapSource Load(string id) {
            if (!Contains(id)) { return null; }
            BitmapSource cached;
            if (images.TryGetValue(id, out cached)) { return cached; }
            using (Stream stream = typeof(BuiltInAppearances).Assembly.GetManifestResourceStream("portrait." + id.Substring(8).ToLowerInvariant() + ".png")) {
                if (stream == null) { return null; }
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes everything before the stream is disposed at the end of the using
                // block, and Freeze lets the bitmap be used across threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                images.Add(id, bitmap);
                return bitmap;
            }
        }
    }
}
