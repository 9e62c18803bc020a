/*
 * Hosts the companion character in a borderless, transparent, non-activating window whose fixed
 * 218×246 stage is scaled by a Viewbox, and turns mouse, keyboard and tray input into speech
 * bubbles, chimes, stickers and transform animations. CompanionLoop drives it from outside by
 * calling back into the rhythm, scene, resource and topology entry points, and this class applies
 * or refuses each request. Speech shares one bubble, one timer and the petted, rhythmGreeting and
 * resourceSpeech flags, so each kind of speech clears the others before it starts. Window position
 * is kept in device-independent units and converted to pixels for any work with screens and
 * placements.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ContextMenuStrip=System.Windows.Forms.ContextMenuStrip;
using NotifyIcon=System.Windows.Forms.NotifyIcon;
using ToolStripMenuItem=System.Windows.Forms.ToolStripMenuItem;
using ToolStripSeparator=System.Windows.Forms.ToolStripSeparator;

namespace MiriTro {
 /// <summary>
 /// The stage constants are in stage units before scaling. The art box starts at (ArtX, ArtY), and
 /// y 235 is used as its bottom edge for every placement and clamp.
 /// </summary>
 internal sealed class Pet : Window {
  const double BaseW=218, BaseH=246, ArtW=146, ArtH=180, ArtX=36, ArtY=55;
  internal const double ClickGreetingSeconds=3;
  /// <summary>
  /// The config object is shared with the settings windows and the companion loop, which read from
  /// it and write to it directly.
  /// </summary>
  readonly Config config; readonly Startup startup; readonly Chimes chimes=new Chimes();
  readonly AppearanceCatalog appearances;
  readonly ClickEffects clickEffects;
  readonly Canvas stage=new Canvas{Width=BaseW,Height=BaseH};
  readonly CompanionLoop companion;
  readonly Canvas portraitLayer=new Canvas{Name="PortraitLayer",Width=BaseW,Height=BaseH};
  readonly Canvas portraitContent=new Canvas{Width=BaseW,Height=BaseH};
  readonly TranslateTransform peekOffset=new TranslateTransform();
  readonly Image art;
  readonly Border bubble; readonly TextBlock words; readonly Border meetingSign;
  readonly Border resourceSign; readonly TextBlock resourceLabel;
  readonly RotateTransform resourceTilt=new RotateTransform();
  readonly TranslateTransform resourceBob=new TranslateTransform();
  /// <summary>
  /// requestedResourceCue holds what the companion asked for, and resourceCue holds what is shown.
  /// Keeping both lets a suppressed cue reappear once the blocking condition ends.
  /// </summary>
  ResourceCue resourceCue,requestedResourceCue;
  bool resourceThrottle,resourceSpeech,resourceClickGreeting;
  readonly Path spark, sparkle;
  readonly RotateTransform tilt=new RotateTransform();
  readonly ScaleTransform stretch=new ScaleTransform(1,1);
  readonly TranslateTransform bob=new TranslateTransform();
  readonly RotateTransform restTilt=new RotateTransform();
  readonly TranslateTransform restBob=new TranslateTransform();
  readonly RotateTransform topologyTilt=new RotateTransform();
  readonly TranslateTransform topologyBob=new TranslateTransform();
  /// <summary>
  /// stride flips on each Walk placement, so repeated walks alternate between two poses.
  /// </summary>
  TopologyPose topologyPose; bool stride,topologyGliding;
  readonly DispatcherTimer speechTimer=new DispatcherTimer();
  readonly DispatcherTimer settle=new DispatcherTimer();
  readonly bool trayEnabled;
  readonly ClickGreetings clickGreetings=new ClickGreetings(new Random());
  NotifyIcon tray; ContextMenuStrip trayMenu; System.Drawing.Icon trayIcon; PetSettings settings;
  Point grab; double oldX, oldY; bool pressing, moving, petted, rhythmGreeting, sleeping;
  DayPeriod? restPeriod;
  SceneKind sceneKind=SceneKind.None;
  SceneDisplay sceneDisplay=SceneDisplay.Quiet;
  bool sceneIdle,sceneClickThrough;
  Point beforeEdge;
  ToolStripMenuItem focusMenu;
  internal event Action PresentationChanged;

  /// <summary>
  /// The minimum size matches the desktop icon height, and 67 maps to exactly 2/3 instead of 0.67.
  /// Any other size is a percentage, so 150 gives 1.5.
  /// </summary>
  internal static double Scale(int size){
   if(size==Config.MinSize)return Config.DesktopIconHeight/ArtH;
   if(size!=67)return size/100d;
   return 2d/3;
  }

  internal string PresentationStatusKey {
   // A meeting scene gives "StatusMeeting". A scene takes priority over sleep.
   get { return SceneQuiet?"Status"+sceneKind:(sleeping?"StatusSleeping":"StatusCompanion"); }
  }
  bool SceneQuiet { get { return sceneKind!=SceneKind.None; } }
  internal bool SceneAllowsEffects { get { return !SceneQuiet; } }
  internal bool ReducedEffects { get { return SlowEffects; } }
  /// <summary>
  /// LowMotion blocks topology moves. SlowEffects also counts resource throttling and lowers the
  /// animation frame rates.
  /// </summary>
  bool LowMotion { get { return sleeping || sceneIdle || SceneQuiet; } }
  bool SlowEffects { get { return LowMotion || resourceThrottle; } }
  /// <summary>
  /// At Edge display the size shrinks to 64%. For example, size 100 at the edge makes the window
  /// 218×0.64 ≈ 139.5 wide.
  /// </summary>
  double ActiveScale { get { return Scale(config.Size)*(sceneDisplay==SceneDisplay.Edge?0.64:1); } }
  [DllImport("user32.dll",EntryPoint="GetWindowLongW")] static extern int GetWindowLong(IntPtr hwnd,int index);
  [DllImport("user32.dll",EntryPoint="SetWindowLongW")] static extern int SetWindowLong(IntPtr hwnd,int index,int style);
  [DllImport("user32.dll")] static extern bool GetCursorPos(out NativePoint p);
  [StructLayout(LayoutKind.Sequential)] struct NativePoint { public int X,Y; }

  public Pet(Config config,Startup startup,bool trayEnabled){
   this.config=config; this.startup=startup; this.trayEnabled=trayEnabled;
   appearances=new AppearanceCatalog(config.AppearanceDirectory);
   companion=new CompanionLoop(this,config);
   Title="桌面陪伴"; Icon=Branding.Image; WindowStyle=WindowStyle.None; AllowsTransparency=true; Background=Brushes.Transparent;
   ResizeMode=ResizeMode.NoResize; ShowInTaskbar=false; ShowActivated=false;
   WindowStartupLocation=WindowStartupLocation.Manual; Topmost=config.Topmost; UseLayoutRounding=true;
   FontFamily=new FontFamily("Microsoft YaHei UI, Segoe UI");
   Content=new Viewbox{Stretch=Stretch.Fill,Child=stage};
   Put(portraitLayer,0,0);
   portraitContent.RenderTransform=peekOffset; portraitLayer.Children.Add(portraitContent);
   Ellipse shadow=new Ellipse{Width=116,Height=14,Fill=new RadialGradientBrush(Color.FromArgb(126,56,38,64),Color.FromArgb(0,56,38,64)),IsHitTestVisible=false};
   Canvas.SetLeft(shadow,51); Canvas.SetTop(shadow,225); portraitContent.Children.Add(shadow);
   // If the configured appearance fails to load, the config is switched to the built-in fox, so
   // the next save records the fallback.
   BitmapSource current=appearances.TryLoad(config.Appearance);
   if(current==null){ config.Appearance="builtin:fox"; current=BuiltInAppearances.Load(config.Appearance); }
   // The origin (.5,.81) puts the pivot near the feet, so tilts rock the character in place.
   art=new Image{Source=current??BuiltInAppearances.Load("builtin:fox"),Width=ArtW,Height=ArtH,Stretch=Stretch.Uniform,RenderTransformOrigin=new Point(.5,.81),Cursor=Cursors.Hand,Focusable=true};
   AutomationProperties.SetName(art,"桌面陪伴，点击互动，拖动移动，右键设置");
   // Each effect owns its own transform, which lets hover, rest, topology and resource animations
   // run and reset independently. The group applies them in the order they are added.
   TransformGroup group=new TransformGroup();
   group.Children.Add(stretch); group.Children.Add(tilt); group.Children.Add(bob);
   group.Children.Add(restTilt); group.Children.Add(restBob); group.Children.Add(topologyTilt); group.Children.Add(topologyBob);
   group.Children.Add(resourceTilt); group.Children.Add(resourceBob);
   art.RenderTransform=group;
   RenderOptions.SetBitmapScalingMode(art,BitmapScalingMode.HighQuality);
   Canvas.SetLeft(art,ArtX); Canvas.SetTop(art,ArtY); portraitContent.Children.Add(art);

   Path tail=new Path{Data=Geometry.Parse("M 0,0 L 13,0 6,8 Z"),Fill=Theme.Cream,Stroke=Theme.Line,StrokeThickness=1};
   words=Theme.Text("喵，欢迎回来！",config.BubbleFont,Theme.Ink,true); words.TextAlignment=TextAlignment.Center; words.TextWrapping=TextWrapping.Wrap;
   Border balloon=new Border{Child=words,BorderBrush=Theme.Line,BorderThickness=new Thickness(1),Background=Theme.Cream,CornerRadius=new CornerRadius(13),Padding=new Thickness(9,5,9,6),MinWidth=72,MaxWidth=210,HorizontalAlignment=HorizontalAlignment.Center};
   Grid composed=new Grid();
   composed.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto}); composed.RowDefinitions.Add(new RowDefinition{Height=new GridLength(7)});
   composed.Children.Add(balloon); Grid.SetRow(tail,1); tail.HorizontalAlignment=HorizontalAlignment.Center; tail.Margin=new Thickness(0,-1,0,0); composed.Children.Add(tail);
   // The bubble ignores hit testing, so it never steals clicks from the art beneath it.
   bubble=new Border{Width=BaseW,Child=composed,Opacity=0,IsHitTestVisible=false}; Put(bubble,0,4);
   meetingSign=new Border{Child=Theme.Text(SceneText.Get("MeetingBadge"),13,Theme.Accent,true),Width=72,
    Padding=new Thickness(8,3,8,3),Background=Theme.Cream,BorderBrush=Theme.Line,BorderThickness=new Thickness(1),
    CornerRadius=new CornerRadius(6),IsHitTestVisible=false,Visibility=Visibility.Collapsed}; Put(meetingSign,73,195);
   resourceLabel=Theme.Text(string.Empty,13,Theme.Accent,true); resourceLabel.TextAlignment=TextAlignment.Center;
   resourceSign=new Border{Child=resourceLabel,Width=128,Padding=new Thickness(5,3,5,3),Background=Theme.Cream,
    BorderBrush=Theme.Line,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),
    IsHitTestVisible=false,Visibility=Visibility.Collapsed};
   Put(resourceSign,45,213);

   spark=Sticker("M 7,0 Q 8,5 14,7 Q 8,8 7,14 Q 6,9 0,7 Q 6,6 7,0 Z",Theme.Gold,Theme.B("#B38A68"),15,15); Put(spark,24,126);
   sparkle=Sticker("M 7,0 Q 8,5 14,7 Q 8,8 7,14 Q 6,9 0,7 Q 6,6 7,0 Z",Theme.B("#F4D2F3"),Theme.Accent,11,11); Put(sparkle,186,110);
   clickEffects=new ClickEffects(stage,145);
   speechTimer.Tick+=delegate{FinishSpeech();};
   // About 220 ms after a click squash, this settles the art back to its hover or rest values. It
   // does nothing while the button is held.
   settle.Tick+=delegate{settle.Stop(); if(!pressing){Animate(stretch,ScaleTransform.ScaleXProperty,art.IsMouseOver?1.036:1,210);Animate(stretch,ScaleTransform.ScaleYProperty,art.IsMouseOver?1.036:1,210);Animate(tilt,RotateTransform.AngleProperty,art.IsMouseOver?-3:0,210);}};
   settle.Interval=TimeSpan.FromMilliseconds(220);
   art.MouseEnter+=delegate{if(!pressing)Hover(true);}; art.MouseLeave+=delegate{if(!pressing)Hover(false);};
   art.MouseLeftButtonDown+=Down; art.MouseMove+=Motion; art.MouseLeftButtonUp+=Up;
   // If capture is lost in the middle of a press, this clears the drag state and clamps the window
   // back on screen.
   art.LostMouseCapture+=delegate{ if(pressing){ pressing=false; moving=false; art.Cursor=Cursors.Hand; KeepVisible(); Hover(art.IsMouseOver); ApplyResourcePresentation();} };
   art.MouseRightButtonUp+=delegate(object sender,MouseButtonEventArgs e){e.Handled=true;OpenSettings();};
   art.KeyDown+=delegate(object sender,KeyEventArgs e){ if(e.Key==Key.Return || e.Key==Key.Space){PetMe();e.Handled=true;} };
   // Size and home position are set once the window handle exists, before first render, so the DPI
   // matrix is available.
   SourceInitialized+=delegate{ApplySize();Home();};
   Loaded+=delegate{ if(trayEnabled) MakeTray(); companion.Configure(true); };
   // Teardown stops timers and effects and disposes the tray objects. The config is saved on close
   // only when a tray was enabled.
   Closed+=delegate{
    clickEffects.Stop(); companion.Dispose(); speechTimer.Stop(); settle.Stop();
    if(settings!=null)settings.Close();
    chimes.Dispose(); if(tray!=null){tray.Visible=false;tray.Dispose();} if(trayMenu!=null)trayMenu.Dispose(); if(trayIcon!=null)trayIcon.Dispose();
    if(trayEnabled)config.Save();
   };
  }

  void Put(UIElement e,double x,double y){ Canvas.SetLeft(e,x); Canvas.SetTop(e,y); stage.Children.Add(e); }
  static Path Sticker(string geo,Brush fill,Brush stroke,double w,double h){
   return new Path{Data=Geometry.Parse(geo),Fill=fill,Stroke=stroke,StrokeThickness=1,Stretch=Stretch.Uniform,Width=w,Height=h,Opacity=0,IsHitTestVisible=false,RenderTransform=new TranslateTransform()};
  }
  /// <summary>
  /// Each call replaces any running animation on the property and eases from the current value.
  /// Frame rate is capped at 12 when throttled, 15 when otherwise slowed, and left uncapped
  /// otherwise.
  /// </summary>
  void Animate(Animatable a,DependencyProperty key,double end,int ms){
   DoubleAnimation animation=new DoubleAnimation(end,TimeSpan.FromMilliseconds(ms)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}};
   if(SlowEffects)animation.SetValue(Timeline.DesiredFrameRateProperty,resourceThrottle?12:15);
   a.BeginAnimation(key,animation);
  }
  /// <summary>
  /// The sticker rises from 5 to -31 over 720 ms after the given delay. Its opacity fades in by 100
  /// ms, holds until 310 ms and fades out by 705 ms.
  /// </summary>
  void FloatSticker(Path sticker,int delay){ if(SceneQuiet)return; TranslateTransform t=(TranslateTransform)sticker.RenderTransform; DoubleAnimation da=new DoubleAnimation(5,-31,TimeSpan.FromMilliseconds(720)){BeginTime=TimeSpan.FromMilliseconds(delay),EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}}; if(SlowEffects)da.SetValue(Timeline.DesiredFrameRateProperty,resourceThrottle?12:15); t.BeginAnimation(TranslateTransform.YProperty,da);
   DoubleAnimationUsingKeyFrames kf=new DoubleAnimationUsingKeyFrames{BeginTime=TimeSpan.FromMilliseconds(delay)}; if(SlowEffects)kf.SetValue(Timeline.DesiredFrameRateProperty,resourceThrottle?12:15); kf.KeyFrames.Add(new LinearDoubleKeyFrame(0,KeyTime.FromTimeSpan(TimeSpan.Zero)));
   kf.KeyFrames.Add(new LinearDoubleKeyFrame(1,KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(100))));
   kf.KeyFrames.Add(new LinearDoubleKeyFrame(1,KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(310))));
   kf.KeyFrames.Add(new LinearDoubleKeyFrame(0,KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(705))));
   sticker.BeginAnimation(OpacityProperty,kf);
  }
  /// <summary>
  /// A null text fades the bubble out but keeps the old words, so they do not vanish in the middle
  /// of the fade. Nothing happens during a quiet scene.
  /// </summary>
  void ShowWords(string text){ if(SceneQuiet)return; if(text!=null)words.Text=text; DoubleAnimation a=new DoubleAnimation(text==null?0:1,TimeSpan.FromMilliseconds(150)); if(SlowEffects)a.SetValue(Timeline.DesiredFrameRateProperty,resourceThrottle?12:15); bubble.BeginAnimation(OpacityProperty,a); }
  void Hover(bool on){ if(SceneQuiet)return;
   // The hover hint appears only when no greeting is pending, so it never covers a click or rhythm
   // greeting.
   if(!petted){ ShowWords(on?"喵～点点我，或拖动我。":null); }
   Animate(tilt,RotateTransform.AngleProperty,on?-3:0,180);
   Animate(stretch,ScaleTransform.ScaleXProperty,on?1.036:1,190); Animate(stretch,ScaleTransform.ScaleYProperty,on?1.036:1,190);
   Animate(bob,TranslateTransform.YProperty,on?-4:0,180);
  }
  /// <summary>
  /// Shows the window if it is hidden and cancels any glide so the clamp works on the real
  /// position. It then holds its greeting for 2.2 s.
  /// </summary>
  public void Ping(){ if(SceneQuiet)return; if(!IsVisible)Show(); StopTopologyGlide(); KeepVisible(); petted=true; rhythmGreeting=resourceSpeech=false;ShowWords("喵！我已经在这儿啦 ♡");speechTimer.Stop();speechTimer.Interval=TimeSpan.FromSeconds(2.2);speechTimer.Start();FloatSticker(spark,0); }
  internal void PetMe(){ if(SceneQuiet)return; chimes.Play(config.Volume);
   // Setting resourceClickGreeting makes ApplyResourcePresentation hide any resource sign until
   // FinishSpeech releases it.
   resourceClickGreeting=true; ApplyResourcePresentation();
   petted=true;rhythmGreeting=resourceSpeech=false;
   ShowWords(clickGreetings.Next(DateTime.Now,config.Rhythm));speechTimer.Stop();
   speechTimer.Interval=TimeSpan.FromSeconds(ClickGreetingSeconds);speechTimer.Start();
   Animate(stretch,ScaleTransform.ScaleXProperty,1.075,115);Animate(stretch,ScaleTransform.ScaleYProperty,1.075,115);
   Animate(tilt,RotateTransform.AngleProperty,6,130);settle.Stop();settle.Start();
   clickEffects.Play(config.ClickEffect,SlowEffects);
  }
  /// <summary>
  /// Runs when the speech timer fires or when the companion ends speech. It resets every speech
  /// flag and brings back the hover hint if the pointer is still over the art.
  /// </summary>
  internal void FinishSpeech(){ speechTimer.Stop();petted=rhythmGreeting=resourceSpeech=false;
   bool releasedClickGreeting=resourceClickGreeting;resourceClickGreeting=false;
   ShowWords(art.IsMouseOver?"喵～点点我，或拖动我。":null);ApplyResourcePresentation();
   // The resource sign was held back only for the click greeting, so the companion is asked to
   // push its current cue again.
   if(releasedClickGreeting)companion.RefreshResourcePresentation();
  }
  internal void Pulse(){ companion.Pulse(); }
  internal void ConfigureRhythm(){ companion.Configure(false); }
  /// <summary>
  /// Sleep drops any rhythm greeting and resource cue. changed is computed before the fields are
  /// updated, and the pose is not touched during a quiet scene.
  /// </summary>
  internal void SetRhythmPresentation(DayPeriod? period,bool sleep,double opacity){ if(sleep)ClearRhythmGreeting(); if(sleep&&resourceCue!=ResourceCue.None)SetResourcePresentation(ResourceCue.None,resourceThrottle); bool changed=restPeriod!=period||sleeping!=sleep; sleeping=sleep; if(art.Opacity!=opacity)art.Opacity=opacity; restPeriod=period;
   if(changed&&!SceneQuiet)ApplyRestPose();
   if(changed&&PresentationChanged!=null) PresentationChanged();
  }
  /// <summary>
  /// The rest pose is tilt -5 and y +4 while asleep, -1.5 and -2 in the morning, 1.5 and +2 at
  /// noon, 2 and 0 in the evening, and neutral otherwise.
  /// </summary>
  void ApplyRestPose(){ DayPeriod? period=restPeriod; double angle=sleeping?-5:(period==DayPeriod.Dawn?-1.5:period==DayPeriod.Noon?1.5:period==DayPeriod.Evening?2:0); double y=sleeping?4:(period==DayPeriod.Dawn?-2:period==DayPeriod.Noon?2:0);
   Animate(restTilt,RotateTransform.AngleProperty,angle,420); Animate(restBob,TranslateTransform.YProperty,y,420);
  }
  /// <summary>
  /// Returns false without side effects whenever any interaction, the settings window or a sleep or
  /// quiet state is active. The caller uses that result to know whether the greeting was shown.
  /// </summary>
  internal bool TryShowRhythmGreeting(string text,bool recovery=false){ if(!IsVisible || SceneQuiet || sceneIdle || sleeping || pressing || petted || art.IsMouseOver || settings!=null)return false; petted=true; rhythmGreeting=true; resourceSpeech=false; ShowWords(text); speechTimer.Stop(); speechTimer.Interval=TimeSpan.FromSeconds(2.6); speechTimer.Start();
   // A recovery greeting adds a brief vertical stretch that the settle timer eases back.
   if(recovery){Animate(stretch,ScaleTransform.ScaleYProperty,1.035,180);settle.Stop();settle.Start();}
   return true; }
  internal void ClearRhythmGreeting(){ if(!rhythmGreeting)return; rhythmGreeting=false;petted=false;speechTimer.Stop();ShowWords(null); }
  internal void ConfigureScene(){companion.ConfigureScene();UpdateFocusMenu();}
  internal void ConfigureResources(){companion.ConfigureResourceConnection();}
  internal bool ResourceAlertVisible{get{return ResourceEngine.IsAlert(resourceCue);}}
  internal ResourceCue ResourcePresentationCue{get{return resourceCue;}}
  internal bool ResourceBusy{get{return TopologyInputBusy;}}
  internal void SetResourcePresentation(ResourceCue cue,bool throttle){resourceThrottle=throttle;requestedResourceCue=cue;ApplyResourcePresentation();}
  internal void RefreshResourcePresentation(){ApplyResourcePresentation();}
  void ApplyResourcePresentation(){
   ResourceCue next=requestedResourceCue;
   // Quiet, sleep, a held button, an open settings window or a click greeting all suppress the
   // sign. The request itself is kept for later refreshes.
   if(SceneQuiet || sleeping || pressing || settings!=null || resourceClickGreeting)next=ResourceCue.None;
   if(next==resourceCue)return;
   resourceCue=next;resourceSign.Visibility=next==ResourceCue.None?Visibility.Collapsed:Visibility.Visible;
   if(next==ResourceCue.None){
    // Only a bubble opened by a resource alert is cut off immediately. Other speech keeps running.
    if(resourceSpeech){resourceSpeech=petted=false;speechTimer.Stop();bubble.BeginAnimation(OpacityProperty,null);bubble.Opacity=0;}
    resourceTilt.BeginAnimation(RotateTransform.AngleProperty,null);resourceTilt.Angle=0;
    resourceBob.BeginAnimation(TranslateTransform.YProperty,null);resourceBob.Y=0;return;
   }
   // Never let terse internal keys become a user-visible expressive contract.
   resourceLabel.Text=ResourceText.Get(next.ToString());
   // Each cue has its own tilt and drop. For example, Memory tilts by -7 and sinks by 7, while
   // Finished lifts by 3 with no tilt.
   double a=next==ResourceCue.VolumeDown?-4:next==ResourceCue.VolumeUp?6:next==ResourceCue.Network?-3:next==ResourceCue.Battery?-6:next==ResourceCue.Memory?-7:next==ResourceCue.Cpu?3:0;
   double y=next==ResourceCue.Finished?-3:next==ResourceCue.Battery?4:next==ResourceCue.Memory?7:0;
   Animate(resourceTilt,RotateTransform.AngleProperty,a,250);Animate(resourceBob,TranslateTransform.YProperty,y,250);
   // Preserve the independent success gesture distinct from continuous CPU/RAM.
   if(next==ResourceCue.Finished && !SlowEffects){FloatSticker(spark,0);FloatSticker(sparkle,100);}
  }
  internal bool TryShowResourceAlert(ResourceCue cue){
   // Only the cue currently on display may speak. A rhythm greeting can be replaced, but a click
   // greeting, hover or drag cannot.
   if(!ResourceAlertVisible || cue!=resourceCue || SceneQuiet || sleeping || ResourceBusy || ((petted && !rhythmGreeting) || art.IsMouseOver))return false;
   petted=resourceSpeech=true;rhythmGreeting=false;ShowWords(ResourceText.Get(cue+"Words"));
   speechTimer.Stop();speechTimer.Interval=TimeSpan.FromSeconds(2.6);speechTimer.Start();return true;
  }
  internal void ConfigureTopology(){ companion.ConfigureTopology(); }
  internal void ToggleFocus(){ companion.ToggleFocus(); UpdateFocusMenu(); }
  internal bool Focusing { get { return companion.Focusing; } }
  /// <summary>
  /// The focus item is hidden when scene detection is disabled, and its label follows the current
  /// focus state.
  /// </summary>
  void UpdateFocusMenu(){ if(focusMenu==null)return; focusMenu.Visible=config.Scene.Enabled; focusMenu.Text=SceneText.Get(Focusing?"StopFocus":"StartFocus"); }
  internal void SetScene(SceneKind kind,SceneOptions options,bool idle){
   sceneIdle=idle;UpdateFocusMenu();
   // Only full-screen and game scenes use the configured display mode. Every other scene stays
   // Quiet.
   SceneDisplay display=kind==SceneKind.Fullscreen||kind==SceneKind.Game?options.Display:SceneDisplay.Quiet;
   bool through=display==SceneDisplay.Hide || (kind==SceneKind.Game && options.GameLock);
   // If kind, display, click-through and meeting sign all match the current state, this is a no-op
   // and PresentationChanged is not raised.
   if(kind==sceneKind && display==sceneDisplay && through==sceneClickThrough && (meetingSign.Visibility==Visibility.Visible)==(kind==SceneKind.Meeting&&options.MeetingSign))return;
   bool oldQuiet=SceneQuiet; bool oldEdge=sceneDisplay==SceneDisplay.Edge;
   sceneKind=kind;sceneDisplay=display;
   // On entering a quiet scene, this cancels every pending speech, effect, sound and animation and
   // snaps the transforms to fixed values. A focus scene keeps a 1° rest tilt.
   if(SceneQuiet&&!oldQuiet){companion.PauseTopology(1);resourceClickGreeting=false;SetResourcePresentation(ResourceCue.None,resourceThrottle);speechTimer.Stop();settle.Stop();clickEffects.Stop();petted=rhythmGreeting=resourceSpeech=false;chimes.Dispose();bubble.BeginAnimation(OpacityProperty,null);bubble.Opacity=0;
    foreach(Path p in new Path[]{spark,sparkle}){p.BeginAnimation(OpacityProperty,null);p.Opacity=0;((TranslateTransform)p.RenderTransform).BeginAnimation(TranslateTransform.YProperty,null);}
    tilt.BeginAnimation(RotateTransform.AngleProperty,null);bob.BeginAnimation(TranslateTransform.YProperty,null);stretch.BeginAnimation(ScaleTransform.ScaleXProperty,null);stretch.BeginAnimation(ScaleTransform.ScaleYProperty,null);
    restTilt.BeginAnimation(RotateTransform.AngleProperty,null);restBob.BeginAnimation(TranslateTransform.YProperty,null);restTilt.Angle=kind==SceneKind.Focus?1:0;restBob.Y=0;
   }
   // A drag cannot continue once the window becomes click-through or changes size for the edge, so
   // the capture is released here.
   if((through || (oldEdge!=(display==SceneDisplay.Edge))) && pressing){pressing=moving=false;art.ReleaseMouseCapture();art.Cursor=Cursors.Hand;KeepVisible();}
   // The pre-edge position is saved before shrinking and restored exactly when the edge display
   // ends.
   if(display==SceneDisplay.Edge && !oldEdge){beforeEdge=new Point(Left,Top);ApplySize();ParkAtEdge();}
   if(oldEdge && display!=SceneDisplay.Edge){Left=beforeEdge.X;Top=beforeEdge.Y;ApplySize();}
   stage.Opacity=display==SceneDisplay.Hide?0:display==SceneDisplay.Dim?.3:1;
   stage.IsHitTestVisible=!through;
   if(sceneClickThrough!=through){sceneClickThrough=through;SetClickThrough(through);}
   meetingSign.Visibility=kind==SceneKind.Meeting&&options.MeetingSign?Visibility.Visible:Visibility.Collapsed;
   if(!SceneQuiet&&oldQuiet)ApplyRestPose();
   if(PresentationChanged!=null)PresentationChanged();
  }
  /// <summary>
  /// Does nothing before the window handle exists. It reads the current value first so that only
  /// bit 0x20 changes.
  /// </summary>
  void SetClickThrough(bool enabled){
   IntPtr h=new WindowInteropHelper(this).Handle;
   if(h==IntPtr.Zero)return;int s=GetWindowLong(h,-20);
   SetWindowLong(h,-20,enabled?(s|0x20):(s&~0x20));
  }
  /// <summary>
  /// Uses the screen cursor position instead of a position relative to the art, because the window
  /// moves under the pointer during a drag. If the call fails, it returns (0,0).
  /// </summary>
  Point CursorPoint(){ NativePoint p; if(!GetCursorPos(out p))return new Point(); return PixelToDip().Transform(new Point(p.X,p.Y)); }
  /// <summary>
  /// Falls back to the HwndSource and then to the identity matrix, which treats pixels as DIPs when
  /// no source is available.
  /// </summary>
  Matrix PixelToDip(){ PresentationSource source=PresentationSource.FromVisual(this) ?? HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
   if(source!=null && source.CompositionTarget!=null)return source.CompositionTarget.TransformFromDevice; return Matrix.Identity; }
  Matrix DipToPixel(){ Matrix m=PixelToDip(); m.Invert(); return m; }
  internal bool TopologySleeping{get{return sleeping;}}
  internal bool TopologyInputBusy{get{return !IsVisible || pressing || settings!=null;}}
  internal bool TopologyBusy{get{return TopologyInputBusy || petted || art.IsMouseOver;}}
  /// <summary>
  /// Gives the art box in screen pixels, from (ArtX, ArtY) to (ArtX+ArtW, 235) scaled by the active
  /// scale. It is empty before the window has a position.
  /// </summary>
  internal Rect TopologyBounds{ get { if(double.IsNaN(Left)||double.IsNaN(Top))return Rect.Empty;
    Matrix to=DipToPixel();
    return new Rect(to.Transform(new Point(Left+ArtX*ActiveScale,Top+ArtY*ActiveScale)),
     DipToPixel().Transform(new Point(Left+(ArtX+ArtW)*ActiveScale,Top+235*ActiveScale))); } }
  internal void ApplyTopology(Placement placement,bool immediate=false){
   // An immediate placement ignores hover and pending speech and yields only to input, the
   // settings window and hidden state. Low motion blocks every placement.
   if((immediate ? TopologyInputBusy : TopologyBusy) || LowMotion)return;
   Rect bounds=TopologyBounds; if(bounds.IsEmpty)return;
   // The window moves only when the art's corner is more than 0.35 px from the target, which keeps
   // small rounding errors from making it jitter.
   if((bounds.Location-placement.Position).Length>.35){
    Point dip=PixelToDip().Transform(placement.Position);
    double toX=dip.X-ArtX*ActiveScale,toY=dip.Y-ArtY*ActiveScale;
    StopTopologyGlide();
    double fromX=Left,fromY=Top;
    // The final position is set first. The glide uses FillBehavior.Stop, so when it ends the
    // property falls back to this value.
    Left=toX;Top=toY;
    if(!immediate && placement.Pose!=TopologyPose.Peek && placement.Pose!=TopologyPose.None){
     topologyGliding=true;if(Math.Abs(fromX-toX)>.1)Glide(LeftProperty,fromX,toX);
     if(Math.Abs(fromY-toY)>.1)Glide(TopProperty,fromY,toY);
    }
   }
   bool mostlyOffscreen=placement.Pose==TopologyPose.MaximizedPeek;
   // A maximized peek shifts the content sideways by 36% of the art width, which is about 52.6
   // units toward the screen side.
   peekOffset.X=mostlyOffscreen?placement.Side*ArtW*.36:0;
   if(mostlyOffscreen){
    Rect mask=placement.Side<0?new Rect(ArtX,0,ArtW+36,BaseH):new Rect(0,0,ArtW+36,BaseH);
    ApplyPortraitMask(mask);
   }
   else if(placement.VisibleSlice.HasValue){
    Rect slice=placement.VisibleSlice.Value;
    // The pixel slice is mapped into stage units. With a bounds width of 146 and a slice starting
    // 50 px in and 60 px wide, left is 86 and right is 146.
    double left=ArtX+(slice.Left-placement.Position.X)*ArtW/bounds.Width;
    double right=left+slice.Width*ArtW/bounds.Width;
    Rect mask=placement.Side<0?new Rect(0,0,right,BaseH):new Rect(left,0,BaseW-left,BaseH);
    ApplyPortraitMask(mask);
   }
   else portraitLayer.Clip=null;
   if(placement.Pose==TopologyPose.None){ClearTopology();return;}
   TopologyPose previous=topologyPose; topologyPose=placement.Pose;
   // Walk, Peek, Sit and the maximized peek are re-applied even when the pose is unchanged. Walk
   // needs this so stride alternates.
   if(previous==topologyPose && topologyPose!=TopologyPose.Walk && topologyPose!=TopologyPose.Peek && topologyPose!=TopologyPose.Sit && !mostlyOffscreen)return;
   stride=topologyPose==TopologyPose.Walk && !stride;
   double angle=mostlyOffscreen?placement.Side*4:topologyPose==TopologyPose.Peek?-placement.Side*4
    :topologyPose==TopologyPose.Sit?-placement.Side*2:stride?2:0;
   double vertical=topologyPose==TopologyPose.Perch?-2:
    topologyPose==TopologyPose.Sit?3:stride?-3:0;
   if(Math.Abs(topologyTilt.Angle-angle)>.1)Animate(topologyTilt,RotateTransform.AngleProperty,angle,225);
   if(Math.Abs(topologyBob.Y-vertical)>.1)Animate(topologyBob,TranslateTransform.YProperty,vertical,225);
  }
  void ApplyPortraitMask(Rect mask){
   RectangleGeometry current=portraitLayer.Clip as RectangleGeometry;
   if(current==null || current.Rect!=mask)portraitLayer.Clip=new RectangleGeometry(mask);
  }
  void Glide(DependencyProperty axis,double start,double end){
   // The animation is capped at 24 fps, or 12 when throttled.
   DoubleAnimation animation=new DoubleAnimation(start,end,TimeSpan.FromMilliseconds(260)){FillBehavior=FillBehavior.Stop,EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}};
   animation.SetValue(Timeline.DesiredFrameRateProperty,resourceThrottle?12:24);
   BeginAnimation(axis,animation);
  }
  /// <summary>
  /// Freezes the window at its current animated position and cancels the glide, so later reads of
  /// Left and Top match what is on screen.
  /// </summary>
  void StopTopologyGlide(){
   if(!topologyGliding)return;topologyGliding=false;double x=Left,y=Top;
   BeginAnimation(LeftProperty,null);BeginAnimation(TopProperty,null);Left=x;Top=y;
  }
  internal void ClearTopology(){ StopTopologyGlide();
   // Returns early when there is no pose or clip left to clear.
   if(topologyPose==TopologyPose.None && portraitLayer.Clip==null)return; topologyPose=TopologyPose.None;
   stride=false;portraitLayer.Clip=null;
   peekOffset.X=0;topologyTilt.BeginAnimation(RotateTransform.AngleProperty,null);topologyBob.BeginAnimation(TranslateTransform.YProperty,null);
   topologyTilt.Angle=0;topologyBob.Y=0;
  }
  /// <summary>
  /// Ignored while click-through. pressing holds the result of the capture call, so a failed
  /// capture never starts a drag.
  /// </summary>
  void Down(object sender,MouseButtonEventArgs e){ if(sceneClickThrough)return;StopTopologyGlide();grab=CursorPoint(); oldX=Left; oldY=Top; pressing=art.CaptureMouse(); moving=false; e.Handled=true; }
  /// <summary>
  /// Movement must exceed 5 units (a squared length of 25) before a press becomes a drag.
  /// </summary>
  void Motion(object sender,MouseEventArgs e){ if(!pressing || e.LeftButton!=MouseButtonState.Pressed)return; Vector v=CursorPoint()-grab; if(!moving && v.LengthSquared<25)return;
   // The first drag step pauses topology, hides the bubble, clears every speech flag and hides the
   // resource sign while the button is held.
   if(!moving){companion.PauseTopology(8);RefreshResourcePresentation();moving=true;art.Cursor=Cursors.SizeAll;ShowWords(null);speechTimer.Stop();petted=rhythmGreeting=resourceSpeech=false;resourceClickGreeting=false;} Left=oldX+v.X; Top=oldY+v.Y; }
  void Up(object sender,MouseButtonEventArgs e){ if(!pressing)return; bool dragged=moving; pressing=false;moving=false;art.ReleaseMouseCapture();art.Cursor=Cursors.Hand;e.Handled=true;
   // A release without a drag counts as a click and pets the character.
   if(dragged){companion.PauseTopology(8);KeepVisible();Hover(art.IsMouseOver);ApplyResourcePresentation();} else PetMe();
  }
  /// <summary>
  /// Topology is paused only after load, because calls made before load come from SourceInitialized
  /// or from the edge transition.
  /// </summary>
  internal void ApplySize(){ if(IsLoaded)companion.PauseTopology(3);
   Width=BaseW*ActiveScale;Height=BaseH*ActiveScale; if(IsLoaded)KeepVisible(); }
  internal void Home(){ companion.PauseTopology(IsLoaded ? 12 : 6); System.Drawing.Rectangle area=System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
   Point dip=PixelToDip().Transform(new Point(area.Right,area.Bottom)); double scale=ActiveScale;
   // Places the art's right edge and y 235 12 units inside the primary working area. At 96 DPI
   // with a right edge of 1920 and scale 1, Left is 1920−182−12 = 1726.
   Left=dip.X-(ArtX+ArtW)*scale-12;Top=dip.Y-235*scale-12; }
  void ParkAtEdge(){ if(double.IsNaN(Left)||double.IsNaN(Top)){Home();return;}
   // Uses the monitor under the window's center and an 8-unit margin. With no position yet, it
   // falls back to Home.
   double scale=ActiveScale; Point c=DipToPixel().Transform(new Point(Left+Width/2,Top+Height/2));
   System.Drawing.Rectangle area=System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)c.X,(int)c.Y)).WorkingArea;
   Point dip=PixelToDip().Transform(new Point(area.Right,area.Bottom));
   Left=dip.X-(ArtX+ArtW)*scale-8;Top=dip.Y-235*scale-8; }
  internal void KeepVisible(){ if(double.IsNaN(Left)||double.IsNaN(Top))return;
   double scale=ActiveScale; Matrix toPixel=DipToPixel(),toDip=PixelToDip();
   // The monitor is chosen by the art's center, so a character straddling two screens snaps to the
   // one holding most of it.
   Point center=toPixel.Transform(new Point(Left+(ArtX+ArtW/2)*scale,Top+(ArtY+ArtH/2)*scale));
   System.Drawing.Rectangle area=System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)center.X,(int)center.Y)).WorkingArea;
   Point topLeft=toDip.Transform(new Point(area.Left,area.Top)), bottomRight=toDip.Transform(new Point(area.Right,area.Bottom));
   // Clamps the art box inside the working area with a 6-unit horizontal margin and a 7-unit
   // vertical margin. If the area is too narrow, the left-edge bound wins.
   Left=Math.Max(topLeft.X-ArtX*scale+6,Math.Min(bottomRight.X-(ArtX+ArtW)*scale-6,Left));
   Top=Math.Max(topLeft.Y-ArtY*scale+7,Math.Min(bottomRight.Y-235*scale-7,Top));
  }
  void MakeTray(){ trayIcon=Branding.TrayIcon(); trayMenu=new ContextMenuStrip();
   // Each menu action is queued with BeginInvoke instead of running inside the Windows Forms click
   // handler.
   trayMenu.Items.Add("桌宠设置",null,delegate{Dispatcher.BeginInvoke(new Action(OpenSettings));});
   trayMenu.Items.Add("移回主屏右下角",null,delegate{Dispatcher.BeginInvoke(new Action(delegate{Home();Ping();}));});
   trayMenu.Items.Add(new ToolStripSeparator());
   focusMenu=new ToolStripMenuItem(); focusMenu.Click+=delegate{Dispatcher.BeginInvoke(new Action(ToggleFocus));};
   trayMenu.Items.Add(focusMenu); UpdateFocusMenu();
   trayMenu.Items.Add("退出桌宠",null,delegate{Dispatcher.BeginInvoke(new Action(Close));});
   tray=new NotifyIcon{Text="桌面陪伴",Icon=trayIcon,ContextMenuStrip=trayMenu,Visible=true};
   tray.DoubleClick+=delegate{Dispatcher.BeginInvoke(new Action(OpenSettings));};
  }
  internal void PreviewSound(){ if(!SceneQuiet)chimes.Play(config.Volume); }
  internal void ApplyBubbleFont(){ words.FontSize=config.BubbleFont; }
  /// <summary>
  /// Releases the chime resources when the volume is zero.
  /// </summary>
  internal void Quiet(){ if(config.Volume==0)chimes.Dispose(); }
  internal ImageSource DisplayedAppearance{get{return art.Source;}}
  /// <summary>
  /// Returns null on success, or "Unavailable" or "SaveError". A failed save restores the previous
  /// id and leaves the displayed art unchanged.
  /// </summary>
  internal string UseAppearance(string id){ BitmapSource source=appearances.TryLoad(id); if(source==null)return "Unavailable";
   string old=config.Appearance; config.Appearance=id;
   if(!config.TrySave()){ config.Appearance=old;return "SaveError"; }
   companion.PauseTopology(3);
   art.Source=source;
   if(PresentationChanged!=null)PresentationChanged();return null; }
  internal void OpenAppearance(Window owner){ new AppearanceSettings(this,config,appearances){Owner=owner}.ShowDialog(); }
  /// <summary>
  /// Only one settings window exists at a time, and a second call just activates it. While it is
  /// open, resource signs and topology moves are blocked.
  /// </summary>
  internal void OpenSettings(){ if(settings!=null){settings.Activate();return;} companion.PauseTopology(3); settings=new PetSettings(this,config,startup); settings.Owner=this; settings.Closed+=delegate{settings=null;ApplyResourcePresentation();}; ApplyResourcePresentation(); settings.Show(); settings.Activate(); }
 }
}
