/*
 * Builds the resource-reaction settings window from config.Resource: checkboxes, bounded number
 * boxes, a reorderable priority list and three multi-line rule boxes. Number records each number
 * box in the fields list, which the save handler later walks to check and copy values. Save builds
 * a fresh ResourceOptions from the controls and stops at the first invalid number with a message.
 * Otherwise it swaps the new options into the config, restores the old ones if saving fails, and
 * on success reconfigures the pet and closes. Nothing reaches the config before save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MiriTro {
    internal sealed class ResourceSettings:Window {
        /// <summary>
        /// Filled by Number in the order the boxes are created, so validation stops at the first
        /// bad value in on-screen order. Only the save handler reads it.
        /// </summary>
        private readonly List<Field> fields=new List<Field>();

        internal ResourceSettings(Pet pet,Config config) {
            var options=config.Resource;
            Title="桌面陪伴 · "+T("Open");
            Icon=Branding.Image;
            Width=420;
            // The cap never drops below 270. For example, a 1040-pixel-high work area gives a cap
            // of 1008. With SizeToContent=Height the window grows with its content up to this cap,
            // and past that the ScrollViewer scrolls.
            MaxHeight=Math.Max(270,SystemParameters.WorkArea.Height-32);
            SizeToContent=SizeToContent.Height;
            ResizeMode=ResizeMode.NoResize;
            WindowStartupLocation=WindowStartupLocation.CenterOwner;
            ShowInTaskbar=false;
            Topmost=true;
            Background=Theme.Cream;
            Foreground=Theme.Ink;
            FontFamily=new FontFamily("Microsoft YaHei UI, Segoe UI");
            FontSize=13;

            // 底部动作栏固定在窗口底部；列表较高时只滚动内容，避免状态和按钮被挤出可视区。
            var root=new DockPanel { Margin=new Thickness(16) };
            Content=root;
            var actions=new StackPanel { Margin=new Thickness(0,8,0,0) };
            DockPanel.SetDock(actions,Dock.Bottom);
            root.Children.Add(actions);
            var status=Theme.Text(string.Empty,12,Theme.Accent,true);
            status.TextWrapping=TextWrapping.Wrap;
            actions.Children.Add(status);
            var buttons=new StackPanel {
                Orientation=Orientation.Horizontal,
                HorizontalAlignment=HorizontalAlignment.Right
            };
            actions.Children.Add(buttons);
            var cancel=PetSettings.Button(T("Cancel"),Theme.Lavender,Theme.Accent,65);
            cancel.IsCancel=true;
            buttons.Children.Add(cancel);
            var save=PetSettings.Button(T("Save"),Theme.Accent,Brushes.White,70);
            save.Margin=new Thickness(6,0,0,0);
            save.IsDefault=true;
            buttons.Children.Add(save);

            var stack=new StackPanel { Margin=new Thickness(0,0,7,0) };
            // Added after the bottom-docked actions, so DockPanel's last-child fill gives the
            // scroller only the space left above the status text and buttons.
            root.Children.Add(new ScrollViewer {
                Content=stack,
                VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled
            });
            stack.Children.Add(Theme.Text(T("Open"),19,Theme.Ink,true));
            Note(stack,"Intro");
            var enabled=Check(stack,"Enabled",options.Enabled);
            // Disabling this panel disables every dependent input at once. Save still reads their
            // values, so settings under a disabled feature are kept.
            var controls=new StackPanel { IsEnabled=options.Enabled };
            stack.Children.Add(controls);
            enabled.Checked+=(s,e) => { controls.IsEnabled=true; };
            enabled.Unchecked+=(s,e) => { controls.IsEnabled=false; };
            var idle=Check(controls,"OnlyIdle",options.OnlyIdle);
            // The min and max given here are the only range check, applied at save. The
            // three-character limit on the boxes already fits the largest maximum, 300.
            Number(controls,"idleSeconds",options.IdleSeconds,15,300);
            Number(controls,"cpu",options.Cpu,10,100);
            Number(controls,"memory",options.Memory,10,100);
            Number(controls,"battery",options.Battery,5,50);
            Number(controls,"hold",options.Hold,4,120);
            Number(controls,"lowFpsAt",options.LowFpsAt,30,100);
            var volume=Check(controls,"VolumeLink",options.VolumeLink);
            var progress=Check(controls,"Progress",options.Progress);
            var priority=Priorities(controls,options);

            // 规则一次一行输入；内部仍保存为分号列表。
            var rulesPanel=new StackPanel { Margin=new Thickness(9,2,0,4) };
            var rules=new Expander {
                Header=T("Rules"),
                Content=rulesPanel,
                Margin=new Thickness(0,5,0,0)
            };
            controls.Children.Add(rules);
            Note(rulesPanel,"RulesHint");
            var download=Rules(rulesPanel,"DownloadRule",options.Download);
            var build=Rules(rulesPanel,"BuildRule",options.Build);
            var render=Rules(rulesPanel,"RenderRule",options.Render);

            save.Click+=(s,e) => {
                // Starts from a fresh options object rather than editing config.Resource, so the
                // live config stays unchanged if validation or saving fails.
                var next=new ResourceOptions();
                next.Enabled=enabled.IsChecked==true;
                next.OnlyIdle=idle.IsChecked==true;
                next.VolumeLink=volume.IsChecked==true;
                next.Progress=progress.IsChecked==true;
                next.Download=ResourceOptions.Rules(download.Text);
                next.Build=ResourceOptions.Rules(build.Text);
                next.Render=ResourceOptions.Rules(render.Text);
                next.Priority=ReadPriority(priority);
                foreach(Field field in fields) {
                    int value;
                    // Rejects text that does not parse and values outside the field's range. For
                    // example, 301 for idleSeconds fails 15 to 300. Returning here leaves
                    // config.Resource unchanged, because next has not been assigned yet.
                    if(!int.TryParse(field.Input.Text,out value) || value<field.Min || value>field.Max) {
                        status.Text=string.Format(CultureInfo.CurrentCulture,T("Invalid"),
                            T(field.Key),field.Min,field.Max);
                        field.Input.Focus();
                        field.Input.SelectAll();
                        return;
                    }
                    // Each number goes to Read under "resource." plus the same key used for its
                    // label, such as "resource.cpu". It is formatted with the invariant culture so
                    // Read always gets plain digits.
                    next.Read(
                        "resource."+field.Key,
                        value.ToString(CultureInfo.InvariantCulture)
                    );
                }
                // The old options are kept so that a failed TrySave puts them back. The window
                // then stays open and shows SaveError, and the pet is not reconfigured.
                ResourceOptions previous=config.Resource;
                config.Resource=next;
                if(!config.TrySave()) {
                    config.Resource=previous;
                    status.Text=T("SaveError");
                    return;
                }
                // Runs only after the save has succeeded, so the pet picks up options that are
                // already stored.
                pet.ConfigureResources();
                Close();
            };
        }

        private static string T(string key) { return ResourceText.Get(key); }
        private static void Note(Panel panel,string key) {
            var note=Theme.Text(T(key),12,Theme.Sub,false);
            note.TextWrapping=TextWrapping.Wrap;
            note.Margin=new Thickness(0,3,0,7);
            panel.Children.Add(note);
        }
        private static CheckBox Check(Panel panel,string key,bool value) {
            var box=new CheckBox {
                Content=T(key),
                IsChecked=value,
                Foreground=Theme.Ink,
                Margin=new Thickness(0,2,0,7)
            };
            panel.Children.Add(box);
            return box;
        }
        private void Number(Panel panel,string key,int value,int min,int max) {
            var row=new DockPanel { Margin=new Thickness(0,1,0,5) };
            panel.Children.Add(row);
            // MaxLength limits typing only. The range check happens at save through the fields
            // list.
            var input=new TextBox { Width=55,Text=value.ToString(CultureInfo.CurrentCulture),MaxLength=3 };
            // 只播报输入框时仍能知道它对应哪一项。
            AutomationProperties.SetName(input,T(key));
            DockPanel.SetDock(input,Dock.Right);
            row.Children.Add(input);
            var label=Theme.Text(T(key),12,Theme.Ink,false);
            label.VerticalAlignment=VerticalAlignment.Center;
            row.Children.Add(label);
            fields.Add(new Field { Key=key,Input=input,Min=min,Max=max });
        }
        private static TextBox Rules(Panel panel,string key,string value) {
            panel.Children.Add(Theme.Text(T(key),12,Theme.Ink,false));
            // The stored value is a semicolon list, shown here one entry per line. For example,
            // "a;b" shows as two lines. Save passes the multi-line text to ResourceOptions.Rules.
            var input=new TextBox {
                Text=value.Replace(";",Environment.NewLine),
                MaxLength=800,
                Height=47,
                AcceptsReturn=true,
                TextWrapping=TextWrapping.Wrap,
                VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
                Margin=new Thickness(0,2,0,6)
            };
            AutomationProperties.SetName(input,T(key));
            panel.Children.Add(input);
            return input;
        }

        // 用户设定资源满足时的判断顺序；名称、上下移动按钮和真实列表同时服务鼠标与键盘。
        private static ListBox Priorities(Panel panel,ResourceOptions options) {
            var list=new ListBox {
                Height=184,
                MinWidth=215,
                Margin=new Thickness(0,4,0,4)
            };
            AutomationProperties.SetName(list,T("Priority"));
            // Each entry wraps one cue, and the list shows the entry's localized name. Selecting
            // the first item lets the move buttons work without a click in the list first.
            foreach(ResourceCue cue in options.PriorityOrder) list.Items.Add(new PriorityEntry(cue));
            list.SelectedIndex=0;
            var actions=new StackPanel {
                Margin=new Thickness(7,4,0,0),
                VerticalAlignment=VerticalAlignment.Top
            };
            var up=PetSettings.Button(T("PriorityUp"),Theme.Lavender,Theme.Accent,72);
            var down=PetSettings.Button(T("PriorityDown"),Theme.Lavender,Theme.Accent,72);
            down.Margin=new Thickness(0,5,0,0);
            var defaults=PetSettings.Button(T("PriorityDefault"),Theme.B("#FBEAF0"),Theme.Accent,72);
            defaults.Margin=new Thickness(0,12,0,0);
            actions.Children.Add(up);
            actions.Children.Add(down);
            actions.Children.Add(defaults);
            up.Click+=(s,e) => MovePriority(list,-1);
            down.Click+=(s,e) => MovePriority(list,1);
            // Resets only the on-screen order to DefaultPriorityOrder. Nothing is saved until Save
            // reads the list.
            defaults.Click+=(s,e) => {
                list.Items.Clear();
                foreach(ResourceCue cue in ResourceOptions.DefaultPriorityOrder) list.Items.Add(new PriorityEntry(cue));
                list.SelectedIndex=0;
            };
            var row=new DockPanel();
            DockPanel.SetDock(actions,Dock.Right);
            row.Children.Add(actions);
            row.Children.Add(list);
            var body=new StackPanel();
            Note(body,"PriorityHint");
            body.Children.Add(row);
            panel.Children.Add(new Expander { Header=T("Priority"), Content=body, IsExpanded=false, Margin=new Thickness(0,2,0,5) });
            return list;
        }
        /// <summary>
        /// Moves the selected item by delta using remove-then-insert. For example, selection 2 with
        /// delta -1 moves the item to index 1. No selection, moving the top item up, or moving the
        /// bottom item down returns with the list unchanged. Reselecting the item lets repeated
        /// clicks keep moving the same item.
        /// </summary>
        private static void MovePriority(ListBox list,int delta) {
            int from=list.SelectedIndex;
            int to=from+delta;
            if(from<0 || to<0 || to>=list.Items.Count) return;
            object item=list.Items[from];
            list.Items.RemoveAt(from);
            list.Items.Insert(to,item);
            list.SelectedIndex=to;
            list.ScrollIntoView(item);
        }
        /// <summary>
        /// Joins the cue enum names in displayed order with commas, then passes the result through
        /// NormalizePriority. The saved string comes from the enum values, not the localized
        /// display text.
        /// </summary>
        private static string ReadPriority(ListBox list) {
            var values=new List<string>();
            foreach(PriorityEntry entry in list.Items) values.Add(entry.Cue.ToString());
            return ResourceOptions.NormalizePriority(string.Join(",",values.ToArray()));
        }
        private sealed class PriorityEntry {
            internal ResourceCue Cue;
            internal PriorityEntry(ResourceCue cue) { Cue=cue; }
            /// <summary>
            /// The ListBox shows items through this ToString, so users see the localized name while
            /// Cue keeps the enum value.
            /// </summary>
            public override string ToString() { return T(Cue.ToString()); }
        }
        /// <summary>
        /// Links one number box to its text key and its inclusive bounds. The key serves as the
        /// label text, the error-message name and the suffix of the Read key.
        /// </summary>
        private sealed class Field {
            internal string Key;
            internal int Min;
            internal int Max;
            internal TextBox Input;
        }
    }
}
