/*
 * Drives a desktop pet from one repeated Pulse call, timed by a private stopwatch. Each concern
 * keeps its own next-due time: window topology capture and attachment, foreground scene detection,
 * background resource sampling and rhythm greetings. RhythmEngine turns time of day, the calendar,
 * unlock, period changes and scene recovery into one pending line. The pet shows that line, and
 * the engine is then told it was delivered so the cooldown and the once-per-day rule can work.
 * Session lock messages, foreground changes and attached-window events don't act directly: they
 * set flags or zero schedules and queue a Pulse on the pet's dispatcher. Click greetings are
 * loaded once from an embedded resource and chosen so the same line doesn't repeat twice in a row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace MiriTro {
 /// <summary>
 /// Holds at most one pending greeting. Step is called on each rhythm tick, the caller shows
 /// Pending, and Delivered must follow a successful show so the cooldown and daily state advance.
 /// </summary>
 internal sealed class RhythmEngine {
  private readonly Random random;
  /// <summary>
  /// Stays null until the first Step and after Reconfigure, so that step can never count as a
  /// period crossing.
  /// </summary>
  private DayPeriod? period;
  private string pending;
  private string previous;
  /// <summary>
  /// Both are stopwatch ticks; lastShown is only meaningful once shown is true.
  /// </summary>
  private TimeSpan expires, lastShown;
  private DateTime? lastShownDay;
  /// <summary>
  /// startup and unlock are one-shot triggers that every Step consumes, whether it greets or not.
  /// </summary>
  private bool shown, startup, unlock, pendingRecovery;

  internal RhythmEngine(Random random) {
   this.random = random;
  }

  internal bool IsNight(RhythmOptions options) {
   return options.Enabled && period == DayPeriod.Night;
  }

  /// <summary>
  /// Clearing period stops the next Step from reporting a crossing caused by the settings change.
  /// </summary>
  internal void Reconfigure(bool onLaunch) {
   period = null;
   pending = null;
   startup = onLaunch;
   unlock = false;
  }

  internal void Lock() {
   pending = null;
   startup = unlock = false;
  }

  /// <summary>
  /// Only arms the trigger; it is discarded if the first Step after unlock is suppressed.
  /// </summary>
  internal void Unlock() {
   pending = null;
   unlock = true;
  }

  internal void Step(RhythmOptions options, DateTimeOffset local, TimeSpan tick,
    long savedUtc, bool locked, bool recovered = false) {
   if (!options.Enabled) {
    return;
   }
   DayPeriod next = options.PeriodAt(local.DateTime);
   bool crossed = period != null && next != period.Value;
   period = next;
   // Once something was shown in this run, cooldown uses stopwatch time. Before that it uses the
   // saved UTC ticks so that restarts also respect it, and a saved time in the future is ignored.
   // Example: saved 4 minutes ago with Cooldown 10 gives cooling.
   bool cooling = shown
    ? tick - lastShown < TimeSpan.FromMinutes(options.Cooldown)
    : savedUtc > 0 && savedUtc <= local.UtcDateTime.Ticks &&
      local.UtcDateTime.Ticks - savedUtc < TimeSpan.FromMinutes(options.Cooldown).Ticks;
   // Suppression drops the triggers instead of deferring them, so a startup greeting blocked by
   // cooldown is never shown later.
   if (locked || !options.Greetings || (next == DayPeriod.Night && options.Sleep) || cooling) {
    pending = null;
    startup = unlock = false;
    return;
   }
   // A line that was never shown expires after 20 seconds or when the day period changes.
   if (pending != null && (tick >= expires || crossed)) {
    pending = null;
   }
   if (recovered || (startup && options.OnStart) || (unlock && options.OnUnlock) ||
     (crossed && options.OnPeriod)) {
    // Already greeted today, judged by this run's last shown date or by the saved UTC time
    // converted to a local date; && binds tighter than ||.
    bool daily = lastShownDay.HasValue && lastShownDay.Value == local.Date ||
     savedUtc > 0 && savedUtc <= local.UtcDateTime.Ticks &&
     new DateTime(savedUtc, DateTimeKind.Utc).ToLocalTime().Date == local.Date;
    // A startup trigger alone greets only on the first greeting of the day; recovery, unlock and
    // period crossing greet even if the user was already greeted today.
    if (recovered || !daily || (unlock && options.OnUnlock) || (crossed && options.OnPeriod)) {
     // Calendar text replaces period text only for the day's first greeting; otherwise the key is
     // the period's enum name.
     string key = options.Calendar && !daily ? CalendarKey(local.Date) : null;
     // Each resource entry holds alternatives separated by '|'.
     string[] choices = (recovered ? SceneText.Get("Recovered") : RhythmText.Get(key ?? next.ToString())
      ).Split('|');
     int chosen = random.Next(choices.Length);
     // Steps to the next entry, wrapping around, when the random pick repeats the last delivered
     // line. Example: 3 choices, pick 2 equals previous, so 0 is used.
     if (choices.Length > 1 && choices[chosen] == previous) {
      chosen = (chosen + 1) % choices.Length;
     }
     pending = choices[chosen];
     pendingRecovery = recovered;
     expires = tick + TimeSpan.FromSeconds(20);
    }
   }
   startup = unlock = false;
  }

  internal string Pending { get { return pending; } }
  internal bool PendingRecovery { get { return pending != null && pendingRecovery; } }
  internal DayPeriod Period { get { return period ?? DayPeriod.Day; } }

  /// <summary>
  /// Does nothing without a pending line; records the shown text, the tick and the local date that
  /// feed Step's cooldown and daily checks.
  /// </summary>
  internal void Delivered(DateTimeOffset local, TimeSpan tick) {
   if (pending == null) {
    return;
   }
   previous = pending;
   pending = null;
   lastShown = tick;
   shown = true;
   lastShownDay = local.Date;
  }

  /// <summary>
  /// Fixed dates are tested before the weekend, so January 1 on a Sunday gives "NewYear".
  /// </summary>
  private static string CalendarKey(DateTime day) {
   if (day.Month == 1 && day.Day == 1) {
    return "NewYear";
   }
   if (day.Month == 10 && day.Day == 1) {
    return "OctoberFirst";
   }
   return day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday ? "Weekend" : null;
  }
 }

 /// <summary>
 /// Loaded once by the static constructor. Lines of the form key=text go either to the shared "Any"
 /// list or to the list of the day period whose enum name matches the key.
 /// </summary>
 internal static class ClickGreetingText {
  private static readonly List<string> Any = new List<string>();
  private static readonly Dictionary<DayPeriod, List<string>> Periods =
   new Dictionary<DayPeriod, List<string>>();

  static ClickGreetingText() {
   // Every period gets a list, even an empty one, so lookups never miss.
   foreach (DayPeriod value in Enum.GetValues(typeof(DayPeriod))) {
    Periods[value] = new List<string>();
   }
   using (StreamReader reader = new StreamReader(
     typeof(ClickGreetingText).Assembly.GetManifestResourceStream("click.zh-CN.txt"))) {
    string line;
    while ((line = reader.ReadLine()) != null) {
     int separator = line.IndexOf('=');
     // Skips lines with no '=', with an empty key position, or ending right after '='.
     if (separator <= 0 || separator == line.Length - 1) {
      continue;
     }
     string key = line.Substring(0, separator).Trim();
     string text = line.Substring(separator + 1).Trim();
     if (text.Length == 0) {
      continue;
     }
     if (key == "Any") {
      Any.Add(text);
     } else {
      DayPeriod period;
      // Keys are matched case-sensitively; unknown keys are silently dropped.
      if (Enum.TryParse(key, false, out period) && Periods.ContainsKey(period)) {
       Periods[period].Add(text);
      }
     }
    }
   }
   if (Any.Count == 0) {
    // Because this is thrown from a static constructor, every later use of the type fails with
    // TypeInitializationException.
    throw new InvalidDataException("Click greeting resources are empty.");
   }
  }

  /// <summary>
  /// Returns a new list each call, with Any lines first and then period lines, so callers may
  /// remove items without touching the cached lists.
  /// </summary>
  internal static IList<string> Choices(DayPeriod period) {
   List<string> choices = new List<string>(Any);
   List<string> specific;
   if (Periods.TryGetValue(period, out specific)) {
    choices.AddRange(specific);
   }
   return choices;
  }

  internal static bool IsSpecific(DayPeriod period, string text) {
   List<string> specific;
   return Periods.TryGetValue(period, out specific) && specific.Contains(text);
  }
 }

 internal sealed class ClickGreetings {
  private readonly Random random;
  private string previous;

  internal ClickGreetings(Random random) {
   this.random = random ?? new Random();
  }

  /// <summary>
  /// A null options object falls back to a default RhythmOptions when mapping the time to a period.
  /// </summary>
  internal string Next(DateTime local, RhythmOptions options) {
   var choices = ClickGreetingText.Choices((options ?? new RhythmOptions())
    .PeriodAt(local));
   // Only removes the first occurrence, and only when at least one other line remains; because
   // "Any" is never empty, choices always has at least one entry.
   if (choices.Count > 1 && !string.IsNullOrEmpty(previous)) {
    choices.Remove(previous);
   }
   string value = choices[random.Next(choices.Count)];
   previous = value;
   return value;
  }
 }

 /// <summary>
 /// Owns the pet's session hook and event subscriptions, and sequences every timed update inside
 /// Pulse; Dispose releases the hooks and event objects.
 /// </summary>
 internal sealed class CompanionLoop : IDisposable {
  /// <summary>
  /// Compared with the message id and wParam in OnMessage.
  /// </summary>
  private const int SessionChange = 689;
  private const int SessionLock = 7;
  private const int SessionUnlock = 8;
  [DllImport("wtsapi32.dll")]
  private static extern bool WTSRegisterSessionNotification(IntPtr hwnd, int flags);
  [DllImport("wtsapi32.dll")]
  private static extern bool WTSUnRegisterSessionNotification(IntPtr hwnd);
  /// <summary>
  /// All tick fields (next*, manualUntil, the grace time) are measured on this stopwatch, which
  /// starts when the loop is constructed.
  /// </summary>
  private readonly Stopwatch clock = Stopwatch.StartNew();
  private readonly RhythmEngine rhythm = new RhythmEngine(new Random());
  /// <summary>
  /// Used when rhythm greetings are off but scenes are on, so only welcome-back recovery lines can
  /// fire: every other trigger and the calendar are disabled.
  /// </summary>
  private readonly RhythmOptions recoveryOnly = new RhythmOptions {
   Enabled = true, OnStart = false, OnPeriod = false,
   OnUnlock = false, Calendar = false, Sleep = false, Cooldown = 10
  };
  private readonly Pet pet;
  private readonly Config config;
  private readonly SceneEngine scene = new SceneEngine();
  private readonly PetPlacement placement = new PetPlacement();
  private WindowTopology topology;
  private TopologySnapshot desktop;
  private WindowAttachment attachment;
  private AttachedWindowEvents attachmentEvents;
  private ForegroundWindowEvents foregroundEvents;
  private PendingAttachmentUpdate pendingAttachmentUpdate;
  private bool topologyRefreshPending, topologyRefreshQueued;
  private bool topologyReturnHomePending, foregroundTransitionPending;
  private IntPtr lastForeground;
  private SceneMonitor monitor;
  private IResourceProbe resourceProbe;
  private Task<ResourceSample> resourceRead;
  private ResourceEngine resourceEngine = new ResourceEngine();
  private ResourceOptions readingOptions;
  private TimeSpan nextResource;
  private TimeSpan nextRhythm, nextScene, nextTopology;
  /// <summary>
  /// Blocks non-urgent topology reads for the first 6 seconds after construction.
  /// </summary>
  private TimeSpan manualUntil = TimeSpan.FromSeconds(6);
  /// <summary>
  /// MinValue means no switch grace is active.
  /// </summary>
  private TimeSpan topologySwitchGraceUntil = TimeSpan.MinValue;
  private HwndSource source;
  private bool locked, idle, recovery, topologyIdle;

  internal CompanionLoop(Pet pet, Config config) {
   this.pet = pet;
   this.config = config;
  }

  internal bool Focusing {
   get { return scene.Focusing(clock.Elapsed); }
  }

  /// <summary>
  /// The order is strict: quiet beats a resource alert, which beats a greeting. Example: (false,
  /// true, true) gives ResourceAlert, so the pending greeting waits.
  /// </summary>
  internal static CompanionPriority Priority(bool quiet, bool resource, bool greeting) {
   if (quiet) {
    return CompanionPriority.DoNotDisturb;
   }
   if (resource) {
    return CompanionPriority.ResourceAlert;
   }
   return greeting ? CompanionPriority.Greeting : CompanionPriority.Idle;
  }

  /// <summary>
  /// Zeroing nextRhythm makes the Pulse below run UpdateRhythm straight away.
  /// </summary>
  internal void Configure(bool startup) {
   rhythm.Reconfigure(startup);
   nextRhythm = TimeSpan.Zero;
   pet.ClearRhythmGreeting();
   if (!config.Rhythm.Enabled) {
    // Clears the rhythm look: no period, not hidden, full opacity.
    pet.SetRhythmPresentation(null, false, 1);
   }
   UpdateConnection();
   Pulse();
  }

  /// <summary>
  /// When scenes are turned off this ends focus, drops the monitor and any greeting;
  /// Reconfigure(false) avoids a startup greeting.
  /// </summary>
  internal void ConfigureScene() {
   nextScene = nextRhythm = TimeSpan.Zero;
   recovery = false;
   if (!config.Scene.Enabled) {
    scene.StopFocus();
    scene.Reset();
    monitor = null;
    idle = false;
    rhythm.Reconfigure(false);
    pet.ClearRhythmGreeting();
    pet.SetScene(SceneKind.None, config.Scene, false);
   }
   UpdateConnection();
   Pulse();
  }

  internal void ConfigureTopology() {
   topology = null;
   desktop = null;
   nextScene = nextTopology = TimeSpan.Zero;
   // With 0 seconds, PauseTopology never returns early, so turning topology off still detaches the
   // pet and clears its placement.
   PauseTopology(config.Topology.Enabled ? 2 : 0);
   UpdateConnection();
  }

  /// <summary>
  /// A fresh engine discards alert state; a null probe makes the next sample create a new
  /// ResourceMonitor.
  /// </summary>
  internal void ConfigureResources() {
   resourceEngine = new ResourceEngine();
   resourceProbe = null;
   nextResource = TimeSpan.Zero;
   pet.SetResourcePresentation(ResourceCue.None, false);
  }

  /// <summary>
  /// Collects a finished background sample, updates the pet's cue, may announce an alert, and then
  /// starts the next sample if none is running and one is due.
  /// </summary>
  private void UpdateResources(TimeSpan tick) {
   ResourceOptions options = config.Resource;
   bool suppressed = locked || pet.TopologySleeping || scene.Active != SceneKind.None;
   bool idleReady = SceneMonitor.IsIdleSeconds(options.IdleSeconds);
   // A result is applied only if the options object used for the read is still the current one, so
   // reads started before settings changed are thrown away.
   if (resourceRead != null && resourceRead.IsCompleted) {
    var task = resourceRead;
    resourceRead = null;
    if (task.IsFaulted) {
     // Reading Exception marks the task's fault as observed.
     GC.KeepAlive(task.Exception);
    } else if (options.Enabled && ReferenceEquals(readingOptions, options)) {
     resourceEngine.Step(options, task.Result, tick, suppressed);
    }
   }
   // This runs even when resources are disabled so that an in-flight read is still collected;
   // Pulse keeps calling while resourceRead is set.
   if (!options.Enabled) {
    return;
   }
   if (suppressed) {
    resourceEngine.SuppressTransient();
   }
   ResourceCue alert = resourceEngine.Alert;
   bool quiet = suppressed || (options.OnlyIdle && !idleReady);
   bool busy = quiet || pet.ResourceBusy;
   ResourceCue cue = quiet ? ResourceCue.None : resourceEngine.Presentation(options, tick);
   pet.SetResourcePresentation(cue, resourceEngine.ReduceMotion);
   // The tick is recorded as announced only when the pet actually accepted the alert.
   if (!busy && resourceEngine.ShouldAnnounce(tick) && pet.TryShowResourceAlert(alert)) {
    resourceEngine.Announced(tick);
   }
   if (resourceRead == null && tick >= nextResource) {
    bool reduced = suppressed || (idleReady && !resourceEngine.ReduceMotion);
    if (resourceProbe == null) {
     resourceProbe = new ResourceMonitor();
    }
    IResourceProbe reader = resourceProbe;
    readingOptions = options;
    // The probe and options are captured in locals so later field changes can't affect the running
    // read, which executes on the default thread-pool scheduler.
    resourceRead = Task.Factory.StartNew(() => reader.Sample(options, reduced),
     CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
    // Example: suppressed samples every 9 seconds, idle every 4, otherwise every 2.
    nextResource = tick + TimeSpan.FromSeconds(suppressed ? 9 : idleReady ? 4 : 2);
   }
  }

  internal void PauseTopology(int seconds) {
   if (!config.Topology.Enabled && topology == null && seconds != 0) {
    return;
   }
   DetachWindow();
   foregroundTransitionPending = false;
   topologySwitchGraceUntil = TimeSpan.MinValue;
   placement.Reset();
   pet.ClearTopology();
   // manualUntil only ever moves later. Example: manualUntil 10s, now 5s, pause 2 gives 7s, so it
   // stays 10s.
   TimeSpan until = clock.Elapsed + TimeSpan.FromSeconds(seconds);
   if (until > manualUntil) {
    manualUntil = until;
   }
  }

  internal bool AttachWindow(Placement dock, TopologySnapshot map) {
   if (WindowTopology.IsGone(dock.Target)) {
    return false;
   }
   DetachWindow();
   // The callback captures this exact binding so events from a replaced attachment are ignored.
   attachment = new WindowAttachment(dock, pet.TopologyBounds, map.Screens);
   WindowAttachment binding = attachment;
   attachmentEvents = new AttachedWindowEvents(
    dock.Target.Handle,
    dock.Target.Pid,
    kind => QueueAttachedWindowUpdate(binding, kind == AttachedWindowEvent.Gone));
   return true;
  }

  internal DesktopWindow AttachedTarget {
   get { return attachment == null ? null : attachment.Target; }
  }

  /// <summary>
  /// Merges bursts of window events into one Render-priority dispatcher call per binding. Gone is
  /// sticky, so a later move event can't hide a destruction report.
  /// </summary>
  private void QueueAttachedWindowUpdate(WindowAttachment binding, bool gone) {
   if (!ReferenceEquals(binding, attachment)) {
    return;
   }
   var pending = pendingAttachmentUpdate;
   if (pending == null || !ReferenceEquals(pending.Binding, binding)) {
    pending = pendingAttachmentUpdate = new PendingAttachmentUpdate { Binding = binding };
   }
   pending.Gone |= gone;
   if (pending.Queued) {
    return;
   }
   pending.Queued = true;
   pet.Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)(() => {
    if (ReferenceEquals(pendingAttachmentUpdate, pending)) {
     pendingAttachmentUpdate = null;
    }
    // The attachment may have changed between queueing and running, so this is checked again.
    if (pending.Binding != attachment) {
     return;
    }
    if (pending.Gone) {
     MarkAttachmentGone();
    } else {
     UpdateAttachedWindow(false);
    }
   }));
  }

  /// <summary>
  /// Setting both flags makes the next Pulse treat placement as urgent and send the pet home if no
  /// new window is chosen.
  /// </summary>
  private void MarkAttachmentGone() {
   DetachWindow();
   placement.Reset();
   topologyReturnHomePending = true;
   topologyRefreshPending = true;
   RequestTopologyRefresh();
  }

  private void OnForegroundChanged(IntPtr hwnd) {
   if (hwnd == lastForeground) {
    return;
   }
   lastForeground = hwnd;
   foregroundTransitionPending = true;
   topologyRefreshPending = true;
   RequestTopologyRefresh();
  }

  /// <summary>
  /// At most one refresh is queued at a time; it pulses only if topology is still enabled and the
  /// pet is loaded.
  /// </summary>
  private void RequestTopologyRefresh() {
   if (!config.Topology.Enabled || topologyRefreshQueued) {
    return;
   }
   topologyRefreshQueued = true;
   pet.Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)(() => {
    topologyRefreshQueued = false;
    if (config.Topology.Enabled && pet.IsLoaded) {
     Pulse();
    }
   }));
  }

  /// <summary>
  /// Clearing pendingAttachmentUpdate and attachment makes any already-queued callback return
  /// without acting.
  /// </summary>
  private void DetachWindow() {
   attachment = null;
   pendingAttachmentUpdate = null;
   if (attachmentEvents != null) {
    attachmentEvents.Dispose();
    attachmentEvents = null;
   }
  }

  private bool TopologyQuiet {
   get { return locked || (config.Scene.Enabled && scene.Active != SceneKind.None); }
  }

  /// <summary>
  /// Moves the pet with its window's current frame. It skips while input is busy, the window is
  /// maximized or zoomed, the pet has no size, the frame can't be read, or the window covers the
  /// screen; a null follow result clears the placement.
  /// </summary>
  private void UpdateAttachedWindow(bool reportedGone) {
   WindowAttachment binding = attachment;
   if (binding == null || !config.Topology.Enabled || TopologyQuiet) {
    return;
   }
   DesktopWindow target = binding.Target;
   if (reportedGone || WindowTopology.IsGone(target)) {
    MarkAttachmentGone();
    return;
   }
   if (pet.TopologyInputBusy || binding.Maximized || SceneMonitor.IsZoomed(target.Handle)) {
    return;
   }
   Rect frame;
   Rect art = pet.TopologyBounds;
   if (art.IsEmpty || !WindowTopology.TryFrame(target.Handle, out frame) ||
     binding.CoversScreen(frame)) {
    return;
   }
   Placement following = binding.Follow(frame, art.Size,
    config.Topology.CrossScreen);
   if (following != null) {
    pet.ApplyTopology(following, true);
   } else {
    pet.ClearTopology();
   }
  }


  internal void ToggleFocus() {
   if (!config.Scene.Enabled) {
    return;
   }
   if (Focusing) {
    scene.StopFocus();
   } else {
    scene.StartFocus(clock.Elapsed, config.Scene.FocusMinutes);
   }
   nextScene = nextRhythm = TimeSpan.Zero;
   Pulse();
  }

  /// <summary>
  /// Order matters: topology is captured first so the scene monitor can reuse that snapshot, then
  /// scenes, resources and rhythm run, and window attachment or placement comes last using the
  /// scene state from this pass.
  /// </summary>
  internal void Pulse() {
   if (!pet.IsLoaded || (!config.Rhythm.Enabled && !config.Scene.Enabled
     && !config.Topology.Enabled && !config.Resource.Enabled && resourceRead == null)) {
    return;
   }
   TimeSpan tick = clock.Elapsed;
   SceneOptions sc = config.Scene;
   TopologyOptions topologyOptions = config.Topology;
   if (config.Topology.Enabled && attachment != null && WindowTopology.IsGone(attachment.Target)) {
    MarkAttachmentGone();
   }
   bool topologySwitching = topologyReturnHomePending || tick <= topologySwitchGraceUntil;
   bool foregroundTransition = foregroundTransitionPending && attachment != null &&
    !pet.TopologyInputBusy && !TopologyQuiet;
   // A refresh request skips the nextTopology schedule only when not quiet, and only if the manual
   // pause has ended or a switch or foreground transition is in progress.
   bool topologyUrgent = topologyRefreshPending && (!pet.TopologyBusy || foregroundTransition) &&
    !TopologyQuiet && (tick >= manualUntil || topologySwitching || foregroundTransition);
   bool topologyReady = config.Topology.Enabled && !locked &&
    (tick >= nextTopology || topologyUrgent);
   if (topologyReady) {
    // Uses the scene idle minutes when scene idle is enabled, otherwise 10.
    topologyIdle = SceneMonitor.IsIdle(sc.Enabled && sc.Idle ? sc.IdleMinutes : 10);
    bool topologyPlaying = sc.Enabled && scene.Active != SceneKind.None;
    bool topologyQuiet = topologyPlaying || pet.TopologySleeping || topologyIdle;
    bool readTopology = !topologyPlaying && !pet.TopologyInputBusy &&
     (!pet.TopologyBusy || foregroundTransition) &&
     (tick >= manualUntil || topologySwitching || foregroundTransition);
    if (readTopology) {
     if (topology == null) {
      topology = new WindowTopology();
     }
     desktop = topology.Capture(config.Topology);
     topologyRefreshPending = false;
     foregroundTransitionPending = false;
    } else {
     // A skipped read leaves desktop null, so no new placement is chosen later in this pass.
     desktop = null;
    }
    // Polls every 3 seconds when quiet, 0.72 after a real read, and 1 otherwise.
    nextTopology = tick + TimeSpan.FromSeconds(
     topologyQuiet ? 3 : readTopology ? .72 : 1);
   }
   if (sc.Enabled && tick >= nextScene) {
    if (monitor == null) {
     monitor = new SceneMonitor();
    }
    SceneKind before = scene.Active;
    bool peek = topologyOptions.Enabled && topologyOptions.PeekMaximized;
    ForegroundSample sample = locked ? null : monitor.Read(sc,
     topologyReady ? desktop : null, peek);
    SceneKind next = scene.Step(sc, sample, tick, topologyOptions);
    idle = sc.Idle && SceneMonitor.IsIdle(sc.IdleMinutes);
    if (before != next) {
     // Recovery is raised only when a scene ends, the session is unlocked and Welcome is on.
     // nextRhythm is zeroed so the greeting is considered in this same Pulse.
     recovery = before != SceneKind.None && next == SceneKind.None && sc.Welcome && !locked;
     nextRhythm = TimeSpan.Zero;
    }
    pet.SetScene(next, sc, idle);
    // Slows to 3 seconds only when nothing is playing, the scene is settled and the user is idle.
    nextScene = tick + TimeSpan.FromSeconds(scene.Settled && next == SceneKind.None && idle ? 3 : 1);
   }
   if (config.Resource.Enabled || resourceRead != null) {
    UpdateResources(tick);
   }
   if (tick >= nextRhythm) {
    UpdateRhythm(tick, sc);
   }
   if (!config.Topology.Enabled) {
    return;
   }
   if (attachment != null && WindowTopology.IsGone(attachment.Target)) {
    MarkAttachmentGone();
   }
   // Any active or unsettled scene removes the pet from windows entirely and cancels pending
   // switches.
   if (TopologyQuiet || (sc.Enabled && !scene.Settled)) {
    DetachWindow();
    foregroundTransitionPending = false;
    topologyReturnHomePending = false;
    topologySwitchGraceUntil = TimeSpan.MinValue;
    placement.Reset();
    pet.ClearTopology();
    return;
   }
   if (attachment != null) {
    // With a fresh snapshot, the pet detaches if its window became excluded or changed maximized
    // state; otherwise it may jump to a new foreground window.
    if (topologyReady && desktop != null && desktop.HasWindows) {
     DesktopWindow current = desktop.Find(attachment.Target.Handle);
     if (current != null && (current.Excluded || current.Facts.Maximized != attachment.Maximized)) {
      DetachWindow();
      placement.Reset();
      pet.ClearTopology();
     } else if (TrySwitchForeground(desktop)) {
      return;
     }
    }
    if (attachment != null) {
     UpdateAttachedWindow(false);
     return;
    }
   }
   if (!topologyReady || desktop == null || (tick < manualUntil && !topologySwitching && !foregroundTransition) ||
     (pet.TopologyBusy && !foregroundTransition)) {
    return;
   }
   DesktopWindow foreground = desktop.Find(desktop.Foreground);
   // The pet stays off the desktop layout while the foreground window has a scene role.
   if (foreground != null && SceneEngine.Classify(sc, foreground.Facts, topologyOptions) != SceneKind.None) {
    placement.Reset();
    pet.ClearTopology();
    return;
   }
   Rect art = pet.TopologyBounds;
   if (art.IsEmpty) {
    return;
   }
   Placement chosen = placement.Step(desktop, art, topologyOptions, false);
   // A placement with no target is a free position; after a lost window the pet goes home, and a
   // 12 second grace keeps topology reads urgent.
   if (chosen.Target != null) {
    if (AttachWindow(chosen, desktop)) {
     topologyReturnHomePending = false;
     topologySwitchGraceUntil = TimeSpan.MinValue;
     pet.ApplyTopology(chosen, true);
    }
   } else {
    pet.ApplyTopology(chosen, false);
    if (topologyReturnHomePending) {
     topologyReturnHomePending = false;
     pet.Home();
     topologySwitchGraceUntil = clock.Elapsed + TimeSpan.FromSeconds(12);
    }
   }
  }

  /// <summary>
  /// Switches only when the placement's own choice is exactly the foreground window, matching both
  /// handle and pid, and isn't a walking pose.
  /// </summary>
  internal bool TrySwitchForeground(TopologySnapshot map) {
   WindowAttachment binding = attachment;
   if (binding == null || map == null || !map.HasWindows) {
    return false;
   }
   DesktopWindow foreground = map.Find(map.Foreground);
   if (foreground == null || foreground.Handle == binding.Target.Handle ||
     foreground.Excluded || SceneEngine.Classify(config.Scene, foreground.Facts,
      config.Topology) != SceneKind.None) {
    return false;
   }
   Placement choice = placement.Step(map, pet.TopologyBounds, config.Topology, false);
   if (choice.Target == null || choice.Target.Handle != foreground.Handle ||
     choice.Target.Pid != foreground.Pid || choice.Pose == TopologyPose.Walk) {
    return false;
   }
   if (!AttachWindow(choice, map)) {
    return false;
   }
   topologyReturnHomePending = false;
   topologySwitchGraceUntil = TimeSpan.MinValue;
   pet.ApplyTopology(choice, true);
   return true;
  }

  /// <summary>
  /// recovery is consumed after one Step whether or not a line results.
  /// </summary>
  private void UpdateRhythm(TimeSpan tick, SceneOptions settings) {
   if (!config.Rhythm.Enabled && !settings.Enabled) {
    return;
   }
   RhythmOptions options = config.Rhythm.Enabled ? config.Rhythm : recoveryOnly;
   DateTimeOffset local = DateTimeOffset.Now;
   bool quiet = locked || (settings.Enabled && scene.Active != SceneKind.None);
   rhythm.Step(options, local, tick, config.LastGreetingUtc, quiet, recovery);
   recovery = false;
   bool night = rhythm.IsNight(options);
   bool hidden = night && options.Sleep;
   // Checks again every 4 seconds while hidden, locked or idle, otherwise every second.
   nextRhythm = tick + TimeSpan.FromSeconds(hidden || locked || idle ? 4 : 1);
   if (config.Rhythm.Enabled) {
    // NightOpacity is a percentage. Example: 40 gives 0.4.
    pet.SetRhythmPresentation(rhythm.Period, hidden, night ? options.NightOpacity / 100.0 : 1);
   }
   bool settled = !settings.Enabled || (scene.Settled && !idle);
   bool resourceAlert = config.Resource.Enabled && ResourceEngine.IsAlert(resourceEngine.Alert);
   // A greeting is shown only when scenes are settled and the user isn't idle. Saving the UTC
   // ticks afterwards keeps the cooldown and the daily rule across restarts.
   if (settled && Priority(quiet, resourceAlert, rhythm.Pending != null) == CompanionPriority.Greeting &&
     pet.TryShowRhythmGreeting(rhythm.Pending, rhythm.PendingRecovery)) {
    rhythm.Delivered(local, tick);
    config.LastGreetingUtc = local.UtcDateTime.Ticks;
    config.Save();
   }
  }

  /// <summary>
  /// The foreground hook exists only while topology is enabled; removing it also clears every
  /// pending topology transition.
  /// </summary>
  private void UpdateConnection() {
   if (config.Topology.Enabled) {
    if (foregroundEvents == null) {
     foregroundEvents = new ForegroundWindowEvents(OnForegroundChanged);
    }
   } else if (foregroundEvents != null) {
    foregroundEvents.Dispose();
    foregroundEvents = null;
    lastForeground = IntPtr.Zero;
    topologyRefreshPending = topologyReturnHomePending = false;
    foregroundTransitionPending = false;
    topologySwitchGraceUntil = TimeSpan.MinValue;
   }
   if (config.Scene.Enabled || config.Rhythm.Enabled || config.Topology.Enabled ||
     config.Resource.Enabled) {
    Connect();
   } else {
    Disconnect();
   }
  }

  internal void ConfigureResourceConnection() {
   ConfigureResources();
   UpdateConnection();
  }

  internal void RefreshResourcePresentation() {
   nextResource = TimeSpan.Zero;
   Pulse();
  }

  /// <summary>
  /// Returns without a source if the pet window has no handle yet, so a later UpdateConnection can
  /// retry. A missing wtsapi32 entry leaves the loop unhooked.
  /// </summary>
  private void Connect() {
   if (source != null) {
    return;
   }
   IntPtr hwnd = new WindowInteropHelper(pet).Handle;
   if (hwnd == IntPtr.Zero) {
    return;
   }
   HwndSource attached = HwndSource.FromHwnd(hwnd);
   if (attached == null) {
    return;
   }
   try {
    if (!WTSRegisterSessionNotification(attached.Handle, 0)) {
     return;
    }
    source = attached;
    source.AddHook(OnMessage);
   } catch (DllNotFoundException) {
   } catch (EntryPointNotFoundException) {
   }
  }

  /// <summary>
  /// Never marks messages handled. Lock silences greetings and resource cues and pauses topology
  /// for 2 seconds; any session change zeroes the schedules so the next Pulse reacts.
  /// </summary>
  private IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wp, IntPtr lp, ref bool handled) {
   if (msg == SessionChange) {
    if (wp.ToInt64() == SessionLock) {
     locked = true;
     rhythm.Lock();
     pet.ClearRhythmGreeting();
     pet.SetResourcePresentation(ResourceCue.None, resourceEngine.ReduceMotion);
     PauseTopology(2);
     desktop = null;
    }
    if (wp.ToInt64() == SessionUnlock) {
     locked = false;
     rhythm.Unlock();
    }
    nextScene = nextRhythm = nextTopology = TimeSpan.Zero;
   }
   return IntPtr.Zero;
  }

  public void Dispose() {
   DetachWindow();
   if (foregroundEvents != null) {
    foregroundEvents.Dispose();
    foregroundEvents = null;
   }
   topologyRefreshPending = topologyRefreshQueued = false;
   topologyReturnHomePending = foregroundTransitionPending = false;
   topologySwitchGraceUntil = TimeSpan.MinValue;
   lastForeground = IntPtr.Zero;
   Disconnect();
  }

  /// <summary>
  /// Clears locked because no unlock notification can arrive once unhooked.
  /// </summary>
  private void Disconnect() {
   if (source != null) {
    if (source.Handle != IntPtr.Zero) {
     source.RemoveHook(OnMessage);
     WTSUnRegisterSessionNotification(source.Handle);
    }
    source = null;
   }
   locked = false;
  }

  /// <summary>
  /// One coalesced attached-window update. Queued stops duplicate dispatcher posts, and Gone
  /// accumulates until the post runs.
  /// </summary>
  private sealed class PendingAttachmentUpdate {
   internal WindowAttachment Binding;
   internal bool Gone;
   internal bool Queued;
  }
 }
}
