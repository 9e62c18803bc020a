/*
 * Builds a topmost dialog in code that edits the topology options. A master checkbox enables a
 * nested panel holding the behaviour checkboxes, a three-level sensitivity list and a free-text
 * exclusion list. Nothing is written until Save builds a fresh TopologyOptions from the controls
 * and tries to persist it. On success the pet reapplies its topology settings and the dialog
 * closes; Cancel closes without touching the config.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MiriTro {
	// Settings for how the pet attaches to desktop windows; a failed save restores the previous options.
	internal sealed class TopologySettings : Window {
		internal TopologySettings(Pet pet,Config config) {
			// old only seeds the controls' starting values.
			var old=config.Topology; Title="桌面陪伴 · "+TopologyText.Get("Title"); Icon=Branding.Image; Width=410;
			// Height follows the content but is capped at the work-area height minus 32, and never
			// below 280; the ScrollViewer takes any overflow.
			MaxHeight=Math.Max(280,SystemParameters.WorkArea.Height-32); SizeToContent=SizeToContent.Height; ResizeMode=ResizeMode.NoResize;
			WindowStartupLocation=WindowStartupLocation.CenterOwner; ShowInTaskbar=false; Topmost=true; Background=Theme.Cream;Foreground=Theme.Ink;
			FontFamily=new FontFamily("Microsoft YaHei UI, Segoe UI"); FontSize=13;
			var root=new StackPanel{ Margin=new Thickness(16) }; Content=new ScrollViewer{Content=root,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
			root.Children.Add(Theme.Text(TopologyText.Get("Title"),19,Theme.Ink,true)); Note(root,"Intro"); Note(root,"AttachHint");
			var enabled=Check(root,"Enabled",old.Enabled); var details=new StackPanel{IsEnabled=old.Enabled,Margin=new Thickness(0,2,0,0)}; root.Children.Add(details);
			// Unchecking Enabled greys out the details but keeps their values, so they are still
			// saved.
			enabled.Click+=delegate{details.IsEnabled=enabled.IsChecked==true;};
			var climb=Check(details,"Climb",old.Climb); var peek=Check(details,"Peek",old.Peek);
			var peekMaximized=Check(details,"PeekMaximized",old.PeekMaximized); Note(details,"PeekMaximizedHint"); var cross=Check(details,"CrossScreen",old.CrossScreen);
			details.Children.Add(Theme.Text(TopologyText.Get("Sensitivity"),12,Theme.Ink,true));
			// SelectedIndex is Sensitivity minus one, so 1 to 3 map to Low, Medium and High.
			var level=new ComboBox{Margin=new Thickness(0,3,0,9)}; foreach(string key in new[]{"Low","Medium","High"})level.Items.Add(TopologyText.Get(key)); level.SelectedIndex=old.Sensitivity-1; Accessible(level,"Sensitivity"); details.Children.Add(level);
			details.Children.Add(Theme.Text(TopologyText.Get("Exclude"),12,Theme.Ink,true)); Note(details,"Rules");
			// Stored exclusions are split on semicolons, one per line; the edited text passes
			// through SceneOptions.Normalize on save.
			var exclude=new TextBox{ Text=old.Exclude.Replace(";",Environment.NewLine), MaxLength=3000, Height=52, AcceptsReturn=true, TextWrapping=TextWrapping.Wrap, VerticalScrollBarVisibility=ScrollBarVisibility.Auto}; Accessible(exclude,"Exclude"); details.Children.Add(exclude);
			Note(root,"Platform"); var status=Theme.Text(string.Empty,12,Theme.Accent,true); status.TextWrapping=TextWrapping.Wrap;root.Children.Add(status);
			var bar=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,6,0,0)};root.Children.Add(bar);
			var cancel=PetSettings.Button(TopologyText.Get("Cancel"),Theme.Lavender,Theme.Accent,65); cancel.IsCancel=true;bar.Children.Add(cancel);
			var save=PetSettings.Button(TopologyText.Get("Save"),Theme.Accent,Brushes.White,70); save.Margin=new Thickness(6,0,0,0);save.IsDefault=true;bar.Children.Add(save);
			save.Click += delegate {
				// before is read at click time, so a failed save restores what the config held
				// just before this click.
				var before=config.Topology;
				config.Topology=new TopologyOptions{Enabled=enabled.IsChecked==true,Climb=climb.IsChecked==true,Peek=peek.IsChecked==true,PeekMaximized=peekMaximized.IsChecked==true,CrossScreen=cross.IsChecked==true,
					Sensitivity=Math.Max(1,level.SelectedIndex+1),Exclude=SceneOptions.Normalize(exclude.Text)};
				if(!config.TrySave()) {config.Topology=before;status.Text=TopologyText.Get("SaveError");return;}
				// The pet is reconfigured only after a successful save.
				pet.ConfigureTopology();Close();
			};
		}
		/// <summary>
		/// Gives a control without a visible label the localized name that screen readers announce.
		/// </summary>
		static void Accessible(DependencyObject field,string key) { System.Windows.Automation.AutomationProperties.SetName(field,TopologyText.Get(key)); }
		static void Note(Panel panel,string key) { var t=Theme.Text(TopologyText.Get(key),12,Theme.Sub,false);t.TextWrapping=TextWrapping.Wrap;t.Margin=new Thickness(0,3,0,7);panel.Children.Add(t); }
		static CheckBox Check(Panel panel,string key,bool value) {var c=new CheckBox{Content=TopologyText.Get(key),IsChecked=value,Foreground=Theme.Ink,Margin=new Thickness(0,2,0,6)};panel.Children.Add(c);return c;}
	}
}
