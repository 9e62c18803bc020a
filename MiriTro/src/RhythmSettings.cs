/*
 * Builds the day-rhythm dialog in code: a master switch over the greeting triggers, night sleep, a
 * template list with the five period start times, the cooldown and the night opacity. The times
 * show the selected template's boundaries and can be edited only for Custom. Nothing is written
 * until Save builds a fresh RhythmOptions from the controls; a bad number or bad times stop it with
 * a message, and a failed save restores the previous options.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MiriTro {
	// Settings for day-rhythm greetings and night dimming; the pet is reconfigured only after a successful save.
	internal sealed class RhythmSettings : Window {
		readonly TextBlock status;
		internal RhythmSettings(Pet pet,Config config) {
			var old=config.Rhythm; Title="桌面陪伴 · "+RhythmText.Get("Open"); Icon=Branding.Image; Width=410;
			MaxHeight=Math.Max(280,SystemParameters.WorkArea.Height-32); SizeToContent=SizeToContent.Height; ResizeMode=ResizeMode.NoResize;
			WindowStartupLocation=WindowStartupLocation.CenterOwner; ShowInTaskbar=false; Topmost=true; Background=Theme.Cream;Foreground=Theme.Ink;
			FontFamily=new FontFamily("Microsoft YaHei UI, Segoe UI"); FontSize=13;
			var root=new StackPanel{ Margin=new Thickness(16) }; Content=new ScrollViewer{Content=root,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
			root.Children.Add(Theme.Text(RhythmText.Get("Open"),19,Theme.Ink,true)); Note(root,"Intro");
			// Unchecking Enabled greys out the details but keeps their values, so they are still saved.
			var enabled=Check(root,"Enabled",old.Enabled); var details=new StackPanel{IsEnabled=old.Enabled,Margin=new Thickness(0,2,0,0)}; root.Children.Add(details);
			enabled.Checked+=delegate{details.IsEnabled=true;}; enabled.Unchecked+=delegate{details.IsEnabled=false;};
			var greetings=Check(details,"Greetings",old.Greetings); var onStart=Check(details,"OnStart",old.OnStart,16); var onPeriod=Check(details,"OnPeriod",old.OnPeriod,16);
			var onUnlock=Check(details,"OnUnlock",old.OnUnlock,16); var calendar=Check(details,"Calendar",old.Calendar,16); var sleep=Check(details,"Sleep",old.Sleep);
			details.Children.Add(Theme.Text(RhythmText.Get("Template"),12,Theme.Ink,true));
			// One item per enum value in declaration order, so SelectedIndex is the template's value.
			var template=new ComboBox{Margin=new Thickness(0,3,0,7),MinWidth=120,HorizontalAlignment=HorizontalAlignment.Left}; foreach(RhythmTemplate value in Enum.GetValues(typeof(RhythmTemplate)))template.Items.Add(RhythmText.Get("Template"+value));
			Accessible(template,"Template"); details.Children.Add(template); Note(details,"TimesHint");
			var times=new TextBox[5];
			for(var i=0;i<5;i++)times[i]=Row(details,"Start"+(DayPeriod)i,5);
			// The custom times are kept aside while a preset is shown, so switching back restores the edits.
			var customText=Array.ConvertAll(old.Custom,RhythmOptions.FormatTime); var shown=-1;
			Action showTimes=delegate{
				if(shown==(int)RhythmTemplate.Custom)for(var i=0;i<5;i++)customText[i]=times[i].Text;
				shown=template.SelectedIndex; var custom=shown==(int)RhythmTemplate.Custom; var preset=new RhythmOptions{Template=(RhythmTemplate)Math.Max(0,shown)}.Boundaries;
				for(var i=0;i<5;i++){times[i].Text=custom?customText[i]:RhythmOptions.FormatTime(preset[i]);times[i].IsEnabled=custom;}
			};
			template.SelectionChanged+=delegate{showTimes();}; template.SelectedIndex=(int)old.Template;
			var cooldown=Row(details,"Cooldown",3); cooldown.Text=old.Cooldown.ToString(CultureInfo.CurrentCulture);
			var opacity=Row(details,"NightOpacity",3); opacity.Text=old.NightOpacity.ToString(CultureInfo.CurrentCulture);
			status=Theme.Text(string.Empty,12,Theme.Accent,true); status.TextWrapping=TextWrapping.Wrap;root.Children.Add(status);
			var bar=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,6,0,0)};root.Children.Add(bar);
			var cancel=PetSettings.Button(RhythmText.Get("Cancel"),Theme.Lavender,Theme.Accent,65); cancel.IsCancel=true;bar.Children.Add(cancel);
			var save=PetSettings.Button(RhythmText.Get("Save"),Theme.Accent,Brushes.White,70); save.Margin=new Thickness(6,0,0,0);save.IsDefault=true;bar.Children.Add(save);
			save.Click += delegate {
				var next=new RhythmOptions{Enabled=enabled.IsChecked==true,Greetings=greetings.IsChecked==true,OnStart=onStart.IsChecked==true,OnPeriod=onPeriod.IsChecked==true,
					OnUnlock=onUnlock.IsChecked==true,Calendar=calendar.IsChecked==true,Sleep=sleep.IsChecked==true,Template=(RhythmTemplate)Math.Max(0,template.SelectedIndex)};
				if(!Number(cooldown,"Cooldown",10,240,out next.Cooldown) || !Number(opacity,"NightOpacity",40,100,out next.NightOpacity))return;
				// Only times on screen for Custom are checked; under a preset the kept custom times
				// are stored if they are valid, else the previous ones stay.
				int[] custom; var editing=next.Template==RhythmTemplate.Custom;
				if(!RhythmOptions.TryBoundaries(editing?Array.ConvertAll(times,box=>box.Text):customText,out custom)) {
					if(editing){status.Text=RhythmText.Get("BadTimes");times[0].Focus();return;}
					custom=old.Custom;
				}
				next.Custom=custom;
				var before=config.Rhythm; config.Rhythm=next;
				if(!config.TrySave()) {config.Rhythm=before;status.Text=RhythmText.Get("SaveError");return;}
				pet.ConfigureRhythm();Close();
			};
		}
		/// <summary>
		/// Accepts whole numbers from min to max; otherwise shows the range and selects the box.
		/// </summary>
		bool Number(TextBox box,string key,int min,int max,out int value) {
			if(int.TryParse(box.Text,out value) && value>=min && value<=max)return true;
			status.Text=string.Format(CultureInfo.CurrentCulture,RhythmText.Get("Invalid"),RhythmText.Get(key),min,max); box.Focus();box.SelectAll();return false;
		}
		static TextBox Row(Panel panel,string key,int length) {
			var row=new DockPanel{Margin=new Thickness(0,1,0,5)}; panel.Children.Add(row);
			var box=new TextBox{Width=56,MaxLength=length}; Accessible(box,key); DockPanel.SetDock(box,Dock.Right); row.Children.Add(box);
			var label=Theme.Text(RhythmText.Get(key),12,Theme.Ink,false); label.VerticalAlignment=VerticalAlignment.Center; row.Children.Add(label); return box;
		}
		static void Accessible(DependencyObject field,string key) { System.Windows.Automation.AutomationProperties.SetName(field,RhythmText.Get(key)); }
		static void Note(Panel panel,string key) { var t=Theme.Text(RhythmText.Get(key),12,Theme.Sub,false);t.TextWrapping=TextWrapping.Wrap;t.Margin=new Thickness(0,3,0,7);panel.Children.Add(t); }
		static CheckBox Check(Panel panel,string key,bool value,int indent=0) {var c=new CheckBox{Content=RhythmText.Get(key),IsChecked=value,Foreground=Theme.Ink,Margin=new Thickness(indent,2,0,6)};panel.Children.Add(c);return c;}
	}
}
