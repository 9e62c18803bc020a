/*
 * Starts the app once per user session: a named mutex decides which process runs, and a later
 * start sets a named event that the running copy polls on a timer before calling Ping on its pet
 * window. Settings come from a key=value text file beside the executable, with numbers clamped to
 * their ranges and malformed or unknown lines skipped, and they are saved back through a temporary
 * file. Startup manages a Startup-folder shortcut through the Windows Script Host COM object and
 * only touches links that point at this executable with no arguments. Theme and Branding supply
 * frozen brushes, text blocks and embedded images.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using Forms = System.Windows.Forms;

namespace MiriTro
{
    internal static class Program
    {
        internal const string Title = "桌面陪伴";
        internal const string MutexName = @"Local\MiriTro.NekoPet.App.v1";
        internal static readonly string Exe = Assembly.GetExecutingAssembly().Location;
        /// <summary>
        /// Settings live in a data folder next to the executable, so they follow wherever the
        /// program is placed.
        /// </summary>
        internal static readonly string DataDirectory = Path.Combine(Path.GetDirectoryName(Exe), "data");
        internal static Version AvailableUpdate;
        internal static int UpdateInProgress;

        [STAThread]
        public static int Main(string[] args)
        {
            // Helper modes are checked before the single-instance lock, so they run even while the
            // pet is open.
            if (args.Length == 2 && args[0] == "--self-test") return SelfTest.Run(args[1]);
            if (args.Length == 3 && args[0] == "--apply-update") return UpdateRelease.RunHelper(args);
            // The event is auto-reset: each Set releases one WaitOne, and several Sets before a
            // poll collapse into one.
            using (var signal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\MiriTro.NekoPet.Show.v1"))
            using (var mutex = new Mutex(false, MutexName))
            {
                bool owner;
                // WaitOne(0) tries to take the lock without blocking; an abandoned mutex means the
                // previous owner exited without releasing it, and ownership still passes to this
                // thread.
                try { owner = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { owner = true; }
                // A second copy only signals the running one and exits with 0; it returns before
                // the try, so it never reaches the finally that releases a mutex it does not own.
                if (!owner) { signal.Set(); return 0; }
                try
                {
                    var app = new Application();
                    // With explicit shutdown, closing the pet window does not end Run by itself, so
                    // the pet's Closed handler below calls Shutdown.
                    app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    var settings = new Config(Path.Combine(DataDirectory, "settings.txt"));
                    var pet = new Pet(settings, new Startup(Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                        Exe), true);
                    app.MainWindow = pet;
                    pet.Closed += delegate { app.Shutdown(); };
                    // A DispatcherTimer ticks on the UI thread, so Ping and Pulse can touch the
                    // window directly, and a relaunch is noticed within about 460 ms.
                    var timer = new DispatcherTimer();
                    timer.Interval = TimeSpan.FromMilliseconds(460);
                    timer.Tick += delegate
                    {
                        // WaitOne(0) consumes the pending signal, so one relaunch triggers one
                        // Ping.
                        if (signal.WaitOne(0)) pet.Ping();
                        pet.Pulse();
                    };
                    timer.Start();
                    try { app.Run(pet); }
                    finally { timer.Stop(); }
                    return 0;
                }
                catch (Exception ex)
                {
                    // Any failure during setup or while running is shown in a message box and
                    // reported as exit code 1.
                    MessageBox.Show("无法启动桌宠：" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    return 1;
                }
                finally { mutex.ReleaseMutex(); }
            }
        }
    }

    internal static class DesktopSettingsText
    {
        private static readonly Dictionary<string, string> Values;

        /// <summary>
        /// Loads the embedded interface texts once, on first use: each line splits at its first
        /// '=', so values may contain '='; lines with no key before '=' are skipped, and a repeated
        /// key keeps its last value.
        /// </summary>
        static DesktopSettingsText()
        {
            Values = new Dictionary<string, string>(StringComparer.Ordinal);
            Assembly assembly = typeof(DesktopSettingsText).Assembly;
            using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream(
                "settings.zh-CN.txt")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int separator = line.IndexOf('=');
                    if (separator > 0) Values[line.Substring(0, separator)] = line.Substring(separator + 1);
                }
            }
        }

        /// <summary>
        /// A missing key throws KeyNotFoundException rather than returning a fallback.
        /// </summary>
        internal static string Get(string key) { return Values[key]; }
    }

    /// <summary>
    /// Holds user settings with their defaults; the constructor overlays whatever valid lines the
    /// file has, and TrySave writes the full set back.
    /// </summary>
    internal sealed class Config
    {
        private readonly string file;
        public const double OriginalArtHeight = 180;
        public const int MaxSize = 100;
        internal const int MinBubbleFont = 15;
        internal const int DefaultBubbleFont = 15;
        internal const int MaxBubbleFont = 25;
        /// <summary>
        /// Static initialisers run in textual order, so DesktopIconHeight must come before MinSize,
        /// which uses it.
        /// </summary>
        public static readonly int DesktopIconHeight = ReadDesktopIconHeight();
        /// <summary>
        /// The smallest size scales with desktop icons: at the fallback height 48, 100 * 48 / 180 =
        /// 26.67 rounds to 27; because the height is clamped to 16..180, MinSize stays between 9
        /// and 100.
        /// </summary>
        public static readonly int MinSize = (int)Math.Round(MaxSize * DesktopIconHeight / OriginalArtHeight);
        /// <summary>
        /// With MinSize 27 the default is 67; it becomes MinSize only when that exceeds 67, which
        /// happens for icon heights of 122 or more.
        /// </summary>
        public static readonly int DefaultSize = Math.Max(MinSize, 67);
        internal static int ClampBubbleFont(int value)
        {
            return Math.Max(MinBubbleFont, Math.Min(MaxBubbleFont, value));
        }

        /// <summary>
        /// Only a DWORD IconSize is used, clamped to 16..180; a missing key, another value type or
        /// a denied read falls back to 48.
        /// </summary>
        private static int ReadDesktopIconHeight()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Bags\1\Desktop"))
                {
                    if (key != null && key.GetValue("IconSize") is int)
                        return Math.Max(16, Math.Min(180, (int)key.GetValue("IconSize")));
                }
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            return 48;
        }

        internal string AppearanceDirectory
        {
            get
            {
                // Appearance files sit in an appearances folder beside the settings file; the path
                // is made absolute first, so a relative file name still yields a directory.
                return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), "appearances");
            }
        }

        internal int BubbleFont = DefaultBubbleFont;
        /// <summary>
        /// Volume is clamped to 0..MaxSize, the same upper bound as Size, whose lower bound is
        /// MinSize instead of 0.
        /// </summary>
        public int Volume = 45, Size = DefaultSize;
        public bool Topmost = true;
        internal string Appearance = "builtin:fox";
        internal string ClickEffect = "hearts";
        internal RhythmOptions Rhythm = new RhythmOptions();
        internal SceneOptions Scene = new SceneOptions();
        internal TopologyOptions Topology = new TopologyOptions();
        internal ResourceOptions Resource = new ResourceOptions();

        public Config(string file)
        {
            this.file = file;
            try
            {
                // A missing or unreadable file is caught below and leaves every default in place;
                // each line is split at its first '=' only.
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] fields = line.Split(new[] { '=' }, 2);
                    if (fields.Length != 2) continue;
                    int number;
                    bool value;
                    // Keys are matched exactly, and later duplicates overwrite earlier ones; an
                    // unparsable value keeps the previous value instead of failing.
                    switch (fields[0])
                    {
                        case "volume": if (int.TryParse(fields[1], out number)) Volume = Math.Max(0, Math.Min(MaxSize, number)); break;
                        case "bubbleFontSize": if (int.TryParse(fields[1], out number)) BubbleFont = ClampBubbleFont(number); break;
                        case "sizePercent": if (int.TryParse(fields[1], out number)) Size = Math.Max(MinSize, Math.Min(MaxSize, number)); break;
                        case "topmost": if (bool.TryParse(fields[1], out value)) Topmost = value; break;
                        case "appearance":
                            if (AppearanceCatalog.IsSelectable(fields[1])) Appearance = fields[1];
                            break;
                        case "clickEffect":
                            if (ClickEffects.IsId(fields[1])) ClickEffect = fields[1];
                            break;
                        // This key is handled before the prefix dispatch, so Rhythm.Read never
                        // sees it; only positive tick counts within DateTime's range are kept.
                        case "rhythm.lastGreetingUtc":
                            long greeting;
                            if (long.TryParse(fields[1], out greeting) && greeting > 0 && greeting <= DateTime.MaxValue.Ticks)
                                LastGreetingUtc = greeting;
                            break;
                        // Prefixed keys go to the matching options object; any other key is
                        // ignored.
                        default:
                            if (fields[0].StartsWith("rhythm.", StringComparison.Ordinal))
                                Rhythm.Read(fields[0], fields[1]);
                            if (fields[0].StartsWith("scene.", StringComparison.Ordinal))
                                Scene.Read(fields[0], fields[1]);
                            if (fields[0].StartsWith("topology.", StringComparison.Ordinal))
                                Topology.Read(fields[0], fields[1]);
                            if (fields[0].StartsWith("resource.", StringComparison.Ordinal))
                                Resource.Read(fields[0], fields[1]);
                            break;
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Zero means no greeting has been recorded, and in that case the key is not written.
        /// </summary>
        internal long LastGreetingUtc;
        /// <summary>
        /// Save discards the success flag that TrySave returns.
        /// </summary>
        public void Save() { TrySave(); }

        internal bool TrySave()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Lines go to a .tmp file first and only then replace the real file, so a failed
                // write leaves the previous settings in place; a leftover .tmp is overwritten.
                string temp = file + ".tmp";
                List<string> lines = new List<string>
                {
                    "volume=" + Volume,
                    "bubbleFontSize=" + BubbleFont,
                    "sizePercent=" + Size,
                    "topmost=" + Topmost
                };
                // An appearance that is no longer selectable is left out, so the next load keeps
                // the default; an unknown click effect is written as hearts.
                if (AppearanceCatalog.IsSelectable(Appearance)) lines.Add("appearance=" + Appearance);
                lines.Add("clickEffect=" + (ClickEffects.IsId(ClickEffect) ? ClickEffect : "hearts"));
                Rhythm.Write(lines);
                Scene.Write(lines);
                Topology.Write(lines);
                Resource.Write(lines);
                if (LastGreetingUtc > 0) lines.Add("rhythm.lastGreetingUtc=" + LastGreetingUtc);
                File.WriteAllLines(temp, lines);
                // File.Replace needs an existing destination and Move needs none, hence the
                // branch; the null argument means no backup copy is kept.
                if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }

    /// <summary>
    /// Manages the per-user startup shortcut and an older-named one; path and legacyPath stay null
    /// when no startup folder is known, in which case Enabled is false and Set throws.
    /// </summary>
    internal sealed class Startup
    {
        internal const string LegacyName = "猫耳少女 - MiriTroNekoPet.lnk";
        private readonly string path, legacyPath, target;
        public Startup(string dir, string executable)
        {
            if (!string.IsNullOrWhiteSpace(dir))
            {
                path = Path.Combine(dir, "桌面陪伴.lnk");
                legacyPath = Path.Combine(dir, LegacyName);
            }
            target = Path.GetFullPath(executable);
        }
        /// <summary>
        /// Creates the Windows Script Host shell through COM late binding; CreateShortcut opens the
        /// link at file whether or not it exists, and both COM objects are released even when act
        /// throws.
        /// </summary>
        private void WithLink(string file, Action<dynamic> act)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) throw new InvalidOperationException("Windows 快捷方式组件不可用。");
            dynamic wsh = Activator.CreateInstance(t); dynamic link = null;
            try { link = wsh.CreateShortcut(file); act(link); }
            finally { if (link != null) Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(wsh); }
        }
        public bool Enabled() { return Owns(path) || Owns(legacyPath); }
        /// <summary>
        /// A link counts as this app's only when its target resolves to this executable, compared
        /// case-insensitively, and it passes no arguments.
        /// </summary>
        private bool Owns(string file)
        {
            if (file == null || !File.Exists(file)) return false;
            bool result = false;
            WithLink(file, delegate (dynamic link)
            {
                string actual = link.TargetPath;
                result = !string.IsNullOrWhiteSpace(actual) &&
                    string.Equals(Path.GetFullPath(actual), target, StringComparison.OrdinalIgnoreCase) &&
                    string.IsNullOrEmpty((string)link.Arguments);
            }); return result;
        }
        public void Set(bool enabled)
        {
            if (path == null) throw new InvalidOperationException("找不到当前账户的启动文件夹。");
            if (enabled)
            {
                // A same-named link that points elsewhere is kept and reported instead of being
                // overwritten.
                if (File.Exists(path) && !Owns(path))
                    throw new IOException("启动文件夹中有同名快捷方式，但目标不同，请先检查该快捷方式。已保留原文件。");
                if (!Owns(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    WithLink(path, delegate (dynamic link)
                    {
                        link.TargetPath = target;
                        link.WorkingDirectory = Path.GetDirectoryName(target);
                        link.Description = Program.Title;
                        link.IconLocation = target + ",0";
                        link.Save();
                    });
                    // The new link is read back, and a result that cannot be verified is reported
                    // as an error.
                    if (!Owns(path)) throw new IOException("未能验证启动快捷方式。");
                }
                // The legacy link is removed only after the current one is confirmed, and only
                // when it targets this executable.
                if (Owns(legacyPath)) File.Delete(legacyPath);
            }
            else
            {
                // Disabling deletes only links owned by this executable, leaving any other
                // shortcuts alone.
                if (Owns(path)) File.Delete(path);
                if (Owns(legacyPath)) File.Delete(legacyPath);
            }
        }
    }
    internal static class Theme
    {
        /// <summary>
        /// Brushes are frozen so they can be shared across elements and threads; an invalid hex
        /// string throws from the converter.
        /// </summary>
        public static Brush B(string hex) { SolidColorBrush b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
        public static TextBlock Text(string text, double size, Brush ink, bool bold = false)
        {
            return new TextBlock { Text = text, FontSize = size, Foreground = ink, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
        }
        public static readonly Brush Ink = B("#41394F"), Sub = B("#786D84"), Accent = B("#8063A5"),
            Cream = B("#FCFAFD"), Line = B("#E5DDED"), Lavender = B("#F0EAF8"), Pink = B("#F1A1BF"), Gold = B("#F4D697");
    }
    internal static class Branding
    {
        private static BitmapSource LoadImage()
        {
            using (Stream stream = typeof(Branding).Assembly.GetManifestResourceStream("branding.png"))
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image stays valid after the
                // stream is disposed, and freezing lets any thread use it.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        internal static readonly BitmapSource Image = LoadImage();

        internal static System.Drawing.Icon TrayIcon()
        {
            using (Stream stream = typeof(Branding).Assembly.GetManifestResourceStream("branding.ico"))
                return new System.Drawing.Icon(stream, Forms.SystemInformation.SmallIconSize);
        }
    }
}
