/*
 * Works out which quiet scene the companion should be in from the window in the foreground.
 * SceneMonitor reads that window through user32 and dwmapi into a ForegroundSample.
 * SceneEngine.Classify then checks the sample against the switches and rule strings in
 * SceneOptions. SceneEngine.Step smooths the result across successive calls and adds the timed
 * focus session. SceneOptions round-trips through key=value lines, and SceneText supplies
 * interface texts and default rules from an embedded resource. SceneSettings builds a new
 * SceneOptions from its controls, saves it through Config and asks Pet to apply it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace MiriTro
{
    /// <summary>
    /// Interface texts and default rule strings, loaded once by the static constructor before the
    /// first Get call.
    /// </summary>
    static class SceneText
    {
        /// <summary>
        /// Keys are compared ordinally, so they are case-sensitive.
        /// </summary>
        static readonly Dictionary<string, string> Text;
        static SceneText()
        {
            Text = new Dictionary<string, string>(StringComparer.Ordinal);
            // The embedded resource holds one key=value pair per line.
            using (StreamReader reader = new StreamReader(typeof(SceneText).Assembly.GetManifestResourceStream("scene.zh-CN.txt")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Splits at the first '=', so a value may itself contain '='. Lines with no
                    // '=', or with '=' as the first character, are skipped. A repeated key keeps
                    // its last value.
                    int split = line.IndexOf('=');
                    if (split > 0)
                    {
                        Text[line.Substring(0, split)] = line.Substring(split + 1);
                    }
                }
            }
        }

        /// <summary>
        /// A key that is not in the table makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        internal static string Get(string key)
        {
            return Text[key];
        }
    }

    /// <summary>
    /// All scene switches and limits. The field initializers call SceneText, so creating the first
    /// instance loads the text table.
    /// </summary>
    sealed class SceneOptions
    {
        internal bool Enabled;
        internal bool Fullscreen = true;
        internal bool Maximized;
        internal bool Meetings = true;
        internal bool Games = true;
        internal bool GameLock = true;
        internal bool MeetingSign = true;
        internal bool Welcome = true;
        internal bool Idle = true;
        /// <summary>
        /// Left at its default value unless Read or the settings window sets it.
        /// </summary>
        internal SceneDisplay Display;
        internal int IdleMinutes = 10;
        internal int FocusMinutes = 25;
        internal string MeetingRules = SceneText.Get("DefaultMeetingRules");
        internal string GameRules = SceneText.Get("DefaultGameRules");
        internal string Allow = string.Empty;
        internal string Block = string.Empty;

        /// <summary>
        /// Turns rule text into a single line with ';' separators. Input is capped at 3000
        /// characters first, and line breaks count as separators. For example, "exe:a.exe\r\ntitle:
        /// b " becomes "exe:a.exe;title: b". This keeps each stored value on one config line.
        /// </summary>
        internal static string Normalize(string text)
        {
            if (text.Length > 3000)
            {
                text = text.Substring(0, 3000);
            }
            return string.Join(";", Array.ConvertAll(text.Split(new char[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries), delegate(string value)
            {
                return value.Trim();
            }));
        }

        /// <summary>
        /// Applies one stored key=value pair. The bool, int and string switches are tried
        /// separately, and a key that none of them knows is ignored. A value that fails to parse
        /// leaves the field's current value in place.
        /// </summary>
        internal void Read(string key, string value)
        {
            bool boolValue;
            int number;
            if (bool.TryParse(value, out boolValue))
            {
                switch (key)
                {
                    case "scene.enabled": Enabled = boolValue; break;
                    case "scene.fullscreen": Fullscreen = boolValue; break;
                    case "scene.maximized": Maximized = boolValue; break;
                    case "scene.meetings": Meetings = boolValue; break;
                    case "scene.games": Games = boolValue; break;
                    case "scene.gameLock": GameLock = boolValue; break;
                    case "scene.meetingSign": MeetingSign = boolValue; break;
                    case "scene.welcome": Welcome = boolValue; break;
                    case "scene.idle": Idle = boolValue; break;
                }
            }

            if (int.TryParse(value, out number))
            {
                switch (key)
                {
                    case "scene.display":
                        // A display number outside 0..3 is ignored, and the previous mode is kept.
                        if (number >= 0 && number < 4)
                        {
                            Display = (SceneDisplay)number;
                        }
                        break;
                    // Out-of-range minutes are clamped instead of rejected. For example, 0 becomes
                    // 1 and 500 becomes 120; focus minutes are clamped to 1..180 in the same way.
                    case "scene.idleMinutes": IdleMinutes = Math.Max(1, Math.Min(120, number)); break;
                    case "scene.focusMinutes": FocusMinutes = Math.Max(1, Math.Min(180, number)); break;
                }
            }

            switch (key)
            {
                case "scene.meetingRules": MeetingRules = Normalize(value); break;
                case "scene.gameRules": GameRules = Normalize(value); break;
                case "scene.allow": Allow = Normalize(value); break;
                case "scene.block": Block = Normalize(value); break;
            }
        }

        /// <summary>
        /// Emits exactly the keys that Read accepts, so feeding these lines back through Read
        /// rebuilds the same options. bool.ToString gives "True" or "False", which bool.TryParse
        /// accepts.
        /// </summary>
        internal void Write(List<string> lines)
        {
            lines.AddRange(new string[]
            {
                "scene.enabled=" + Enabled, "scene.fullscreen=" + Fullscreen, "scene.maximized=" + Maximized,
                "scene.meetings=" + Meetings, "scene.games=" + Games, "scene.gameLock=" + GameLock,
                "scene.meetingSign=" + MeetingSign, "scene.welcome=" + Welcome, "scene.idle=" + Idle,
                "scene.display=" + (int)Display, "scene.idleMinutes=" + IdleMinutes,
                "scene.focusMinutes=" + FocusMinutes, "scene.meetingRules=" + MeetingRules,
                "scene.gameRules=" + GameRules, "scene.allow=" + Allow, "scene.block=" + Block
            });
        }
    }

    /// <summary>
    /// A read-only snapshot of the foreground window: its process name without the extension, its
    /// caption, and whether its bounds counted as fullscreen or maximized.
    /// </summary>
    sealed class ForegroundSample
    {
        internal readonly string Process;
        internal readonly string Title;
        internal readonly bool Fullscreen;
        internal readonly bool Maximized;
        internal ForegroundSample(string process, string title, bool fullscreen, bool maximized = false)
        {
            Process = process;
            Title = title;
            Fullscreen = fullscreen;
            Maximized = maximized;
        }
    }

    /// <summary>
    /// Debounces classified scenes. A new scene becomes active only after Step has seen it on two
    /// calls in a row, while the focus scene is entered and left at once.
    /// </summary>
    sealed class SceneEngine
    {
        /// <summary>
        /// The scene last reported to callers.
        /// </summary>
        SceneKind active;
        /// <summary>
        /// The scene seen on the latest call. The streak counts how many calls in a row produced
        /// it, capped at 2.
        /// </summary>
        SceneKind candidate;
        int streak;
        /// <summary>
        /// The end of the focus session, measured on the same clock as the now values passed in;
        /// null means no session.
        /// </summary>
        TimeSpan? focusUntil;

        internal SceneKind Active { get { return active; } }
        /// <summary>
        /// True once the current candidate has been confirmed, or while focus is active.
        /// </summary>
        internal bool Settled { get { return streak >= 2 || active == SceneKind.Focus; } }
        internal bool Focusing(TimeSpan now) { return focusUntil != null && focusUntil > now; }
        internal void StartFocus(TimeSpan now, int minutes) { focusUntil = now + TimeSpan.FromMinutes(minutes); }
        internal void StopFocus() { focusUntil = null; }
        internal void Reset()
        {
            active = candidate = SceneKind.None;
            streak = 0;
        }

        /// <summary>
        /// Example from None: a call seeing Game makes Game the candidate with a streak of 1, and
        /// active stays None. The next Game call raises the streak to 2 and active becomes Game.
        /// Going back to None also takes two calls.
        /// </summary>
        internal SceneKind Step(SceneOptions options, ForegroundSample foreground, TimeSpan now, TopologyOptions topology = null)
        {
            // Turning the master switch off clears both the debounce state and any running focus
            // session.
            if (!options.Enabled)
            {
                Reset();
                StopFocus();
                return active;
            }
            SceneKind detected = Classify(options, foreground, topology);
            // A detected scene outranks the focus timer, so a game seen during a focus session
            // replaces focus.
            SceneKind next = detected != SceneKind.None ? detected : Focusing(now) ? SceneKind.Focus : SceneKind.None;
            if (next == candidate)
            {
                // The cap keeps the counter from growing on long runs of the same scene.
                streak = Math.Min(streak + 1, 2);
            }
            else
            {
                candidate = next;
                streak = 1;
            }
            // Focus skips the two-call wait both on entry and on exit, so ending a session or a
            // detected scene interrupting focus takes effect on that same call.
            if (streak >= 2 || next == SceneKind.Focus || active == SceneKind.Focus)
            {
                active = next;
            }
            return active;
        }

        /// <summary>
        /// Checks the rules in a fixed order, and the first hit wins: allow list, game rules,
        /// meeting rules, fullscreen or maximized, then the block list. An allow match therefore
        /// silences every other scene. A block match yields Focus even when no timer is running.
        /// </summary>
        internal static SceneKind Classify(SceneOptions options, ForegroundSample sample,
            TopologyOptions topology = null)
        {
            if (!options.Enabled || sample == null || Matches(options.Allow, sample))
            {
                return SceneKind.None;
            }
            if (options.Games && Matches(options.GameRules, sample))
            {
                return SceneKind.Game;
            }
            if (options.Meetings && Matches(options.MeetingRules, sample))
            {
                return SceneKind.Meeting;
            }
            // A maximized window counts as fullscreen only when the maximized switch is on and, if
            // a topology is given, its WantsMaximizedPeek returns false for this sample.
            if ((options.Fullscreen && sample.Fullscreen)
                || (options.Maximized && sample.Maximized && (topology == null
                    || !topology.WantsMaximizedPeek(sample))))
            {
                return SceneKind.Fullscreen;
            }
            return Matches(options.Block, sample) ? SceneKind.Focus : SceneKind.None;
        }

        // “;” 分隔的规则：exe:进程名（可写 .exe 后缀，忽略大小写）或
        // title:窗口标题里出现的任意字样。
        internal static bool Matches(string rules, ForegroundSample sample)
        {
            if (string.IsNullOrWhiteSpace(rules))
            {
                return false;
            }
            // Items are trimmed individually, so spaces around ';' or ':' do not matter. Items
            // with no kind before the colon, or with an empty value, are skipped, and unknown
            // kinds never match.
            foreach (string raw in rules.Split(';'))
            {
                string item = raw.Trim();
                int split = item.IndexOf(':');
                if (split <= 0)
                {
                    continue;
                }
                string kind = item.Substring(0, split).Trim();
                string value = item.Substring(split + 1).Trim();
                if (value.Length == 0)
                {
                    continue;
                }
                if (kind.Equals("exe", StringComparison.OrdinalIgnoreCase))
                {
                    // Strips one ".exe" suffix, so "exe:Game.exe" and "exe:game" both match a
                    // process named "game".
                    if (value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        value = value.Substring(0, value.Length - 4);
                    }
                    if (string.Equals(sample.Process, value, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                else if (kind.Equals("title", StringComparison.OrdinalIgnoreCase)
                    && sample.Title.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Samples the foreground window. It remembers the last sample and caches the process name of
    /// the last process id it looked up.
    /// </summary>
    sealed class SceneMonitor
    {
        /// <summary>
        /// This process's own id, so that the companion's own windows can be recognised in Read.
        /// </summary>
        private readonly uint ownPid;
        /// <summary>
        /// Process id whose name is held in process. The name is looked up again only when the
        /// foreground process changes.
        /// </summary>
        private uint lastPid;
        private ForegroundSample previous;
        private string process = string.Empty;

        [StructLayout(LayoutKind.Sequential)]
        private struct LastInput { public uint Size; public uint Tick; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MonitorInfo { public int Size; public Rect Screen, Work; public int Flags; }

        [StructLayout(LayoutKind.Sequential)]
        internal struct Rect { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LastInput input);
        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll")]
        internal static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")]
        internal static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll")]
        internal static extern bool IsZoomed(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int length);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hwnd, StringBuilder text, int length);
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flag);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetMonitorInfo(IntPtr hwnd, ref MonitorInfo info);
        [DllImport("user32.dll")]
        internal static extern bool GetWindowRect(IntPtr hwnd, out Rect value);
        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute,
            out Rect value, int size);

        internal SceneMonitor()
        {
            using (Process process = Process.GetCurrentProcess())
            {
                ownPid = (uint)process.Id;
            }
        }

        /// <summary>
        /// Forgets the remembered sample and the cached process name.
        /// </summary>
        internal void Reset()
        {
            previous = null;
            lastPid = 0;
            process = string.Empty;
        }

        /// <summary>
        /// Returns null when there is no usable foreground window: none, invisible, minimized, or a
        /// desktop or taskbar window. Any of these also clears the remembered sample.
        /// </summary>
        internal ForegroundSample Read(SceneOptions options, TopologySnapshot snapshot = null,
            bool distinguishFullscreen = false)
        {
            IntPtr hwnd = GetForegroundWindow();
            uint pid;
            if (hwnd == IntPtr.Zero || GetWindowThreadProcessId(hwnd, out pid) == 0
                || !IsWindowVisible(hwnd) || IsIconic(hwnd))
            {
                previous = null;
                return null;
            }
            // When the companion's own window is in front, the last outside sample is returned
            // unchanged. Opening its own windows therefore does not change the scene.
            if (pid == ownPid)
            {
                return previous;
            }
            if (IsShellWindow(hwnd))
            {
                previous = null;
                return null;
            }
            DesktopWindow current = snapshot == null ? null : snapshot.Find(hwnd);
            // A snapshot entry is used only when its process id matches, which guards against a
            // handle now owned by another process.
            if (current != null && current.Pid == pid)
            {
                return previous = current.Facts;
            }
            if (pid != lastPid)
            {
                lastPid = pid;
                process = ProcessName(pid);
            }
            // Bounds are measured for fullscreen when either the option or the caller asks for it,
            // and for maximized when that option is on.
            return previous = Describe(hwnd, process, options.Fullscreen || distinguishFullscreen,
                options.Maximized, null);
        }

        /// <summary>
        /// Compares the window class name against the desktop and taskbar classes.
        /// </summary>
        internal static bool IsShellWindow(IntPtr hwnd)
        {
            StringBuilder name = new StringBuilder(80);
            GetClassName(hwnd, name, name.Capacity);
            string result = name.ToString();
            return result == "Progman" || result == "WorkerW" || result == "Shell_TrayWnd"
                || result == "Shell_SecondaryTrayWnd";
        }

        /// <summary>
        /// When captured is given, those bounds are used instead of querying the window's
        /// rectangle. With neither watch flag set, no monitor lookup happens, and both flags stay
        /// false.
        /// </summary>
        internal static ForegroundSample Describe(IntPtr hwnd, string process, bool watchFull,
            bool watchMax, Rect? captured)
        {
            // A 512-character buffer, so captions longer than 511 characters come back cut short.
            StringBuilder caption = new StringBuilder(512);
            GetWindowText(hwnd, caption, caption.Capacity);
            MonitorInfo info = new MonitorInfo();
            info.Size = Marshal.SizeOf(typeof(MonitorInfo));
            bool fullscreen = false;
            // A zoomed window starts out as maximized. ClassifyBounds can only add to this, never
            // clear it.
            bool maximized = (watchFull || watchMax) && IsZoomed(hwnd);
            IntPtr monitor = watchFull || watchMax ? MonitorFromWindow(hwnd, 2) : IntPtr.Zero;
            if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref info))
            {
                Rect bounds = captured ?? default(Rect);
                if (captured != null || VisibleBounds(hwnd, out bounds))
                {
                    ClassifyBounds(bounds, info.Work, info.Screen, watchFull, watchMax,
                        ref fullscreen, ref maximized);
                }
            }
            return new ForegroundSample(process, caption.ToString(), fullscreen, maximized);
        }

        /// <summary>
        /// Example: screen 0,0,1920,1080, work area 0,0,1920,1040. A window at 0,0,1920,1040 fits
        /// the work area and counts as maximized. A window at 0,0,1920,1080 is 40 pixels off at the
        /// bottom, so it is not maximized, but it covers the screen and counts as fullscreen.
        /// </summary>
        internal static void ClassifyBounds(Rect window, Rect work, Rect screen, bool watchFull,
            bool watchMax, ref bool fullscreen, ref bool maximized)
        {
            bool exactScreen = work.Left == screen.Left && work.Top == screen.Top
                && work.Right == screen.Right && work.Bottom == screen.Bottom;
            // Skipped when the work area equals the whole screen, because then every window that
            // covers the screen would also fit the work area and count as maximized.
            if (!maximized && watchMax && !exactScreen)
            {
                maximized = FitsWorkArea(window.Left, window.Top, window.Right, window.Bottom,
                    work.Left, work.Top, work.Right, work.Bottom);
            }
            // Maximized takes precedence, so a window never counts as both.
            fullscreen = watchFull && !maximized && Covers(window.Left, window.Top,
                window.Right, window.Bottom, screen.Left, screen.Top, screen.Right,
                screen.Bottom);
        }

        /// <summary>
        /// Returns an empty string when the process has exited or cannot be queried. An empty name
        /// matches no exe rule, because exe rules with empty values are skipped.
        /// </summary>
        internal static string ProcessName(uint pid)
        {
            try
            {
                using (Process process = Process.GetProcessById((int)pid))
                {
                    return process.ProcessName;
                }
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
            catch (NotSupportedException) { }
            return string.Empty;
        }

        /// <summary>
        /// Tries DWM first and uses its rectangle only if it returns 0. Otherwise, or when the DLL
        /// or export is missing, it falls back to GetWindowRect, which overwrites value.
        /// </summary>
        internal static bool VisibleBounds(IntPtr hwnd, out Rect value)
        {
            try
            {
                if (DwmGetWindowAttribute(hwnd, 9, out value,
                    Marshal.SizeOf(typeof(Rect))) == 0)
                {
                    return true;
                }
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            return GetWindowRect(hwnd, out value);
        }

        /// <summary>
        /// True when the window reaches within 2 pixels of every screen edge, or goes past it. For
        /// example, a left edge of 1 against a screen left of 0 passes, since 1 &lt;= 0 + 2.
        /// </summary>
        internal static bool Covers(int l, int t, int r, int b, int sl, int st, int sr, int sb)
        {
            const int slack = 2;
            return l <= sl + slack && t <= st + slack && r >= sr - slack && b >= sb - slack;
        }

        /// <summary>
        /// Every edge must lie within 12 pixels of the matching work-area edge, on either side.
        /// </summary>
        internal static bool FitsWorkArea(int l, int t, int r, int b, int wl, int wt, int wr,
            int wb)
        {
            const int slack = 12;
            return Math.Abs(l - wl) <= slack && Math.Abs(t - wt) <= slack
                && Math.Abs(r - wr) <= slack && Math.Abs(b - wb) <= slack;
        }

        /// <summary>
        /// Converts to seconds. 120 minutes is 7,200,000 milliseconds, which still fits in an int.
        /// </summary>
        internal static bool IsIdle(int minutes)
        {
            return IsIdleSeconds(minutes * 60);
        }

        internal static bool IsIdleSeconds(int seconds)
        {
            LastInput input = new LastInput();
            input.Size = (uint)Marshal.SizeOf(typeof(LastInput));
            // Both tick values are 32-bit millisecond counters that wrap. The unchecked difference
            // taken as uint still gives the elapsed time across a wrap. For example, a current
            // tick of 1000 and a last-input tick of uint.MaxValue - 999 give 2000.
            return GetLastInputInfo(ref input) && unchecked(
                (uint)(Environment.TickCount - (int)input.Tick)) >= unchecked((uint)(seconds * 1000));
        }
    }

    /// <summary>
    /// Edits scene options in a dialog. Nothing is applied until Commit saves successfully.
    /// </summary>
    sealed class SceneSettings : Window
    {
        private readonly Pet pet;
        private readonly Config config;
        private readonly CheckBox enabled, fullscreen, maximized, meetings, games, gameLock,
            meetingSign, welcome, idle;
        private readonly ComboBox display = new ComboBox { MinWidth = 105 };
        private readonly TextBox meetingRules, gameRules, allow, block,
            idleMinutes = new TextBox { Width = 56, MaxLength = 3 },
            focusMinutes = new TextBox { Width = 56, MaxLength = 3 };
        private readonly TextBlock status;

        internal SceneSettings(Pet pet, Config config)
        {
            this.pet = pet;
            this.config = config;
            SceneOptions options = config.Scene;
            Title = SceneText.Get("Title");
            Icon = Branding.Image;
            Width = 415;
            // The window grows with its content but stays at least 32 pixels shorter than the work
            // area, with a floor of 280. The scroll viewer handles taller content.
            MaxHeight = Math.Max(280, SystemParameters.WorkArea.Height - 32);
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            Background = Theme.Cream;
            Foreground = Theme.Ink;
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI");
            FontSize = 13;

            StackPanel panel = new StackPanel { Margin = new Thickness(16) };
            Content = new ScrollViewer { Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            panel.Children.Add(Theme.Text(Title, 19, Theme.Ink, true));
            Note(panel, "Intro");
            enabled = Check(panel, "Enabled", options.Enabled);

            StackPanel details = new StackPanel();
            panel.Children.Add(details);
            // One item per enum value in declaration order. SelectedIndex and Commit convert
            // directly between the index and the enum value, so the two orders must stay in step.
            foreach (SceneDisplay value in Enum.GetValues(typeof(SceneDisplay)))
            {
                display.Items.Add(SceneText.Get("Mode" + value));
            }
            display.SelectedIndex = (int)options.Display;
            Row(details, "Display", display);
            fullscreen = Check(details, "Fullscreen", options.Fullscreen);
            maximized = Check(details, "Maximized", options.Maximized);
            Note(details, "MaximizedHint");
            games = Check(details, "Games", options.Games);
            gameLock = Check(details, "GameLock", options.GameLock, 16);
            meetings = Check(details, "Meetings", options.Meetings);
            meetingSign = Check(details, "MeetingSign", options.MeetingSign, 16);
            idle = Check(details, "Idle", options.Idle);
            idleMinutes.Text = options.IdleMinutes.ToString();
            Row(details, "IdleMinutes", idleMinutes);
            welcome = Check(details, "Welcome", options.Welcome);
            focusMinutes.Text = options.FocusMinutes.ToString();
            Row(details, "FocusMinutes", focusMinutes);
            Button focusButton = PetSettings.Button(SceneText.Get(pet.Focusing
                ? "StopFocus" : "StartFocus"), Theme.Lavender, Theme.Accent, 125);
            focusButton.HorizontalAlignment = HorizontalAlignment.Left;
            focusButton.Margin = new Thickness(0, 1, 0, 6);
            details.Children.Add(focusButton);
            Note(details, "FocusHint");
            StackPanel rules = new StackPanel { Margin = new Thickness(8, 2, 0, 2) };
            details.Children.Add(new Expander { Header = SceneText.Get("Rules"), Content = rules,
                Foreground = Theme.Ink, Margin = new Thickness(0, 5, 0, 5) });
            Note(rules, "RulesHint");
            meetingRules = RuleBox(rules, "MeetingRules", options.MeetingRules);
            gameRules = RuleBox(rules, "GameRules", options.GameRules);
            allow = RuleBox(rules, "Allow", options.Allow);
            block = RuleBox(rules, "Block", options.Block);
            // Every detail control sits inside details, so the master checkbox enables or disables
            // all of them at once.
            enabled.Checked += delegate { details.IsEnabled = true; };
            enabled.Unchecked += delegate { details.IsEnabled = false; };
            details.IsEnabled = options.Enabled;

            status = Theme.Text(string.Empty, 12, Theme.Accent, true);
            status.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(status);
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(buttons);
            Button cancel = PetSettings.Button(SceneText.Get("Cancel"),
                Theme.Lavender, Theme.Accent, 65);
            cancel.IsCancel = true;
            buttons.Children.Add(cancel);
            Button save = PetSettings.Button(SceneText.Get("Save"), Theme.Accent,
                Brushes.White, 70);
            save.Margin = new Thickness(6, 0, 0, 0);
            save.IsDefault = true;
            buttons.Children.Add(save);
            save.Click += delegate { Commit(false); };
            // Commit saves the edits first; the focus session is toggled only when the save
            // succeeds.
            focusButton.Click += delegate { Commit(true); };
        }

        /// <summary>
        /// Builds a new options object instead of changing the stored one, so a failed validation
        /// or save leaves config.Scene untouched.
        /// </summary>
        private void Commit(bool toggle)
        {
            SceneOptions old = config.Scene;
            SceneOptions options = new SceneOptions { Enabled = enabled.IsChecked == true };
            if (options.Enabled)
            {
                // On a bad number, the method returns with the error shown and the window open.
                if (!Number(idleMinutes, 120, "BadIdle", out options.IdleMinutes) ||
                    !Number(focusMinutes, 180, "BadFocus", out options.FocusMinutes))
                {
                    return;
                }
                options.Display = (SceneDisplay)display.SelectedIndex;
                options.Fullscreen = fullscreen.IsChecked == true;
                options.Maximized = maximized.IsChecked == true;
                options.Games = games.IsChecked == true;
                options.GameLock = gameLock.IsChecked == true;
                options.Meetings = meetings.IsChecked == true;
                options.MeetingSign = meetingSign.IsChecked == true;
                options.Welcome = welcome.IsChecked == true;
                options.Idle = idle.IsChecked == true;
                options.MeetingRules = SceneOptions.Normalize(meetingRules.Text);
                options.GameRules = SceneOptions.Normalize(gameRules.Text);
                options.Allow = SceneOptions.Normalize(allow.Text);
                options.Block = SceneOptions.Normalize(block.Text);
            }
            else
            {
                // 关闭总开关前保存细项，重新打开时恢复上一套细调。
                List<string> lines = new List<string>();
                // Passes the old options through Write and Read, which copies every detail field.
                // Splitting with a count of 2 keeps any '=' inside a rule value.
                old.Write(lines);
                foreach (string line in lines)
                {
                    string[] entry = line.Split(new char[] { '=' }, 2);
                    options.Read(entry[0], entry[1]);
                }
                options.Enabled = false;
            }
            config.Scene = options;
            // If the save fails, the previous options are restored in memory, so the config object
            // and the file stay consistent.
            if (!config.TrySave())
            {
                config.Scene = old;
                status.Text = SceneText.Get("SaveError");
                return;
            }
            // The new options are applied before ToggleFocus runs.
            pet.ConfigureScene();
            if (toggle)
            {
                pet.ToggleFocus();
            }
            Close();
        }

        /// <summary>
        /// Accepts only whole numbers from 1 to max. On failure it shows the message, focuses the
        /// box and selects its text for retyping.
        /// </summary>
        private bool Number(TextBox box, int max, string error, out int value)
        {
            if (int.TryParse(box.Text, out value) && value >= 1 && value <= max)
            {
                return true;
            }
            status.Text = SceneText.Get(error);
            box.Focus();
            box.SelectAll();
            return false;
        }

        private static void Note(StackPanel panel, string key)
        {
            TextBlock note = Theme.Text(SceneText.Get(key), 12, Theme.Sub);
            note.TextWrapping = TextWrapping.Wrap;
            note.Margin = new Thickness(0, 3, 0, 7);
            panel.Children.Add(note);
        }

        private static CheckBox Check(StackPanel panel, string key, bool value, int indent = 0)
        {
            CheckBox box = new CheckBox { Content = SceneText.Get(key), IsChecked = value,
                Foreground = Theme.Ink, Margin = new Thickness(indent, 2, 0, 4) };
            panel.Children.Add(box);
            return box;
        }

        /// <summary>
        /// A fixed-width label docked on the left, with the field after it. The field's accessible
        /// name is set to the label text so assistive tools read them together.
        /// </summary>
        private static void Row(StackPanel panel, string key, Control field)
        {
            DockPanel row = new DockPanel { Margin = new Thickness(0, 2, 0, 4) };
            panel.Children.Add(row);
            TextBlock label = Theme.Text(SceneText.Get(key), 12, Theme.Ink);
            label.Width = 215;
            label.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(label, Dock.Left);
            row.Children.Add(label);
            field.HorizontalAlignment = HorizontalAlignment.Left;
            AutomationProperties.SetName(field, label.Text);
            row.Children.Add(field);
        }

        /// <summary>
        /// Stored rules are joined with ';', and the box shows one rule per line. Normalize turns
        /// the lines back into ';' on save. The 3000-character limit matches the cap in Normalize.
        /// </summary>
        private static TextBox RuleBox(StackPanel panel, string key, string value)
        {
            TextBlock label = Theme.Text(SceneText.Get(key), 12, Theme.Ink);
            panel.Children.Add(label);
            TextBox box = new TextBox { Text = value.Replace(";", Environment.NewLine), Height = 48,
                MaxLength = 3000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 2, 0, 5) };
            AutomationProperties.SetName(box, label.Text);
            panel.Children.Add(box);
            return box;
        }
    }
}
