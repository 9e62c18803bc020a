/*
 * Shows a fixed-size dialog for choosing an install folder, then unpacks an embedded zip resource
 * into that folder and can create shortcuts and start the program. Install drives the whole flow.
 * InstallFiles checks the path, extracts into a staging folder beside the target, and moves the
 * result into place. CreateShortcut then adds the optional shortcuts through WScript.Shell. The
 * static files array is shared by every step: it is the exact list of expected zip entries, the
 * order in which files are moved and cleaned up, and files[0] is the executable that is returned
 * and launched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;

internal static class DesktopCompanionInstaller {
    [STAThread]
    static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new InstallForm());
    }
}

sealed class InstallForm : Form {
    /// <summary>
    /// Names use '/' separators because zip entry names are normalised to that form before they are
    /// compared with this list.
    /// </summary>
    static readonly string[] files = { "NekoDeskPet.exe", "update-source.txt", "使用说明.md", "桌面陪伴·功能地图.html", "桌面陪伴用户使用手册.docx", "桌面陪伴用户使用手册.pdf", "发布更新.md", "assets/portraits-preview.png" };
    readonly TextBox destination = new TextBox();
    readonly CheckBox shortcut = new CheckBox();
    readonly CheckBox launch = new CheckBox();
    readonly Label status = new Label();
    readonly Button install = new Button();
    readonly string defaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "桌面陪伴");

    internal InstallForm() {
        Text = "桌面陪伴 · 安装程序";
        ClientSize = new Size(540, 274);
        // A 96-DPI base with Dpi scaling makes the fixed pixel positions below grow on high-DPI
        // displays.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 9F);

        Label title = new Label { Left = 22, Top = 18, Width = 480, Height = 30, Text = "安装桌面陪伴", Font = new Font("Microsoft YaHei UI", 15F, FontStyle.Bold) };
        Controls.Add(title);
        Label subtitle = new Label { Left = 24, Top = 57, Width = 480, Height = 24, Text = "选择安装位置。个人设置和导入照片会保存在安装文件夹的 data 子目录。" };
        Controls.Add(subtitle);
        Label where = new Label { Left = 24, Top = 96, Width = 80, Height = 24, Text = "安装位置：" };
        Controls.Add(where);
        destination.SetBounds(100, 92, 320, 28);
        destination.Text = defaultPath;
        Controls.Add(destination);
        Button browse = new Button { Left = 428, Top = 91, Width = 82, Height = 30, Text = "浏览…" };
        browse.Click += Browse;
        Controls.Add(browse);
        shortcut.SetBounds(100, 134, 230, 24);
        shortcut.Text = "创建桌面和开始菜单快捷方式";
        shortcut.Checked = true;
        Controls.Add(shortcut);
        launch.SetBounds(100, 158, 230, 24);
        launch.Text = "安装完成后启动桌面陪伴";
        launch.Checked = true;
        Controls.Add(launch);
        status.SetBounds(24, 188, 486, 24);
        status.Text = "建议选择你有写入权限的文件夹。";
        Controls.Add(status);
        install.SetBounds(402, 216, 108, 32);
        install.Text = "安装";
        install.Click += Install;
        Controls.Add(install);
        Button cancel = new Button { Left = 292, Top = 216, Width = 98, Height = 32, Text = "取消" };
        cancel.Click += delegate { Close(); };
        Controls.Add(cancel);
        AcceptButton = install;
        CancelButton = cancel;
    }

    void Browse(object sender, EventArgs e) {
        using (FolderBrowserDialog pick = new FolderBrowserDialog()) {
            pick.Description = "选择一个位置，将在其中新建「桌面陪伴」文件夹。也可回到安装界面直接修改完整路径。";
            pick.ShowNewFolderButton = true;
            string current = destination.Text.Trim();
            // The dialog is preset only when the typed path already exists, since a path that does
            // not exist cannot be selected in it.
            if (Directory.Exists(current)) pick.SelectedPath = current;
            if (pick.ShowDialog(this) == DialogResult.OK)
                destination.Text = Path.GetFileName(pick.SelectedPath) == "桌面陪伴" ? pick.SelectedPath : Path.Combine(pick.SelectedPath, "桌面陪伴");
        }
    }

    void Install(object sender, EventArgs e) {
        string exe;
        try {
            install.Enabled = false;
            Cursor = Cursors.WaitCursor;
            status.Text = "正在安装…";
            // InstallFiles runs synchronously on the UI thread, so the label is repainted now or
            // the new text would not appear until the copy finishes.
            status.Refresh();
            exe = InstallFiles(destination.Text.Trim());
        } catch (Exception ex) {
            // The button is enabled again so the user can correct the path and retry without
            // reopening the installer.
            install.Enabled = true;
            Cursor = Cursors.Default;
            status.Text = "请检查安装位置后重试。";
            Fail(ex.Message);
            return;
        }
        Cursor = Cursors.Default;
        string folder = Path.GetDirectoryName(exe);
        string doneMessage = "安装完成。\n" + folder;
        if (shortcut.Checked) {
            // Each location is tried separately, and a failure only adds a line to the completion
            // message, because the files are already installed at this point.
            foreach (Environment.SpecialFolder location in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs }) {
                try { CreateShortcut(Environment.GetFolderPath(location), exe); }
                catch (Exception ex) { doneMessage += "\n快捷方式未创建。" + ex.Message; }
            }
        }
        MessageBox.Show(this, doneMessage, "桌面陪伴", MessageBoxButtons.OK, MessageBoxIcon.Information);
        if (launch.Checked) {
            try {
                ProcessStartInfo startInfo = new ProcessStartInfo(exe);
                // The program starts with its install folder as the working directory, the same
                // directory the shortcuts set.
                startInfo.WorkingDirectory = folder;
                startInfo.UseShellExecute = true;
                Process.Start(startInfo);
            } catch (Exception) {
                Fail("请从安装目录打开 " + exe, MessageBoxIcon.Warning);
            }
        }
        Close();
    }

    internal static string InstallFiles(string folder) {
        // Only an absolute drive-letter path such as D:\x is accepted. UNC and relative paths fail
        // the index checks, and any colon after the drive is refused.
        if (string.IsNullOrWhiteSpace(folder) || folder.Length < 3 || folder[1] != ':' || folder[2] != '\\' || folder.IndexOf(':', 2) >= 0)
            throw new IOException("请填写完整的本机安装路径，例如 D:\\桌面陪伴。");
        string destinationPath = Path.GetFullPath(folder).TrimEnd('\\');
        // The trailing backslash is trimmed first, so a bare root such as D:\ becomes D: (length
        // 2) and is rejected. Paths are capped at 165 characters.
        if (destinationPath.Length < 4 || destinationPath.Length > 165)
            throw new IOException("请选择盘符下的文件夹，路径请控制在 165 个字符以内。");
        DirectoryInfo destination = new DirectoryInfo(destinationPath);
        // Every existing level from the target up to the drive root is checked, and a junction or
        // symbolic link at any level stops the install. Levels that do not exist yet are skipped.
        for (DirectoryInfo parent = destination; parent != null; parent = parent.Parent)
            if (parent.Exists && (parent.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("请使用普通文件夹。");
        // An empty existing folder is allowed. A non-empty one is refused, with a different
        // message if the program file is already there.
        if (destination.Exists && destination.EnumerateFileSystemInfos().Any())
            throw new IOException(File.Exists(Path.Combine(destinationPath, files[0]))
                ? "这里已有桌面陪伴。请从原桌宠设置中检查更新，或另选空文件夹。"
                : "此文件夹已有内容，请选择空文件夹或新建一个文件夹。");
        // The staging folder sits in the same parent as the target, so Directory.Move can work as
        // a rename. Parent cannot be null here because the length check has ruled out a drive
        // root.
        string staging = Path.Combine(destination.Parent.FullName, ".companion-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try {
            using (Stream payload = typeof(InstallForm).Assembly.GetManifestResourceStream("installer.payload.zip"))
            using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read)) {
                HashSet<string> expected = new HashSet<string>(files);
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    string name = entry.FullName.Replace('\\', '/');
                    // Remove returns false for a name that is not in the list or that appears
                    // twice, so unlisted, duplicate and zero-length entries all abort. Only listed
                    // relative names ever reach Path.Combine.
                    if (!expected.Remove(name) || entry.Length <= 0) throw new InvalidDataException("安装文件异常，请重新下载。");
                    string target = Path.Combine(staging, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (Stream input = entry.Open())
                    using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        input.CopyTo(output);
                        // The bytes actually written must match the length the archive declares.
                        if (output.Length != entry.Length) throw new InvalidDataException("安装包下载不完整。");
                    }
                }
                // Any name still left in the set is a listed file that the archive did not
                // contain.
                if (expected.Count != 0) throw new InvalidDataException("安装文件不完整，请重新下载。");
            }
            // The result is discarded. The call works as a check that throws if the extracted
            // program is not a valid .NET assembly.
            AssemblyName.GetAssemblyName(Path.Combine(staging, files[0]));
            // An existing empty target gets files moved one by one, and files already moved are
            // deleted if a later move fails. Otherwise the whole staging folder is renamed into
            // place.
            if (destination.Exists) {
                List<string> moved = new List<string>();
                try {
                    foreach (string name in files) {
                        string target = Path.Combine(destinationPath, name);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Move(Path.Combine(staging, name), target);
                        moved.Add(target);
                    }
                } catch {
                    foreach (string path in moved) File.Delete(path);
                    throw;
                }
            }
            else Directory.Move(staging, destinationPath);
            return Path.Combine(destinationPath, files[0]);
        } finally {
            // After a successful rename the staging folder no longer exists. Otherwise only the
            // listed files and the assets folder are removed, and the non-recursive
            // Directory.Delete throws if anything unexpected remains.
            if (Directory.Exists(staging)) {
                foreach (string relativePath in files) {
                    if (File.Exists(Path.Combine(staging, relativePath))) File.Delete(Path.Combine(staging, relativePath));
                }
                if (Directory.Exists(Path.Combine(staging, "assets"))) Directory.Delete(Path.Combine(staging, "assets"));
                Directory.Delete(staging);
            }
        }
    }

    internal static string CreateShortcut(string directory, string exe) {
        if (string.IsNullOrEmpty(directory)) throw new IOException("找不到快捷方式目录。");
        string shortcutPath = Path.Combine(directory, "桌面陪伴.lnk");
        // The name never overwrites an existing shortcut: it tries " (2)", then " (3)", and so on
        // until the name is unused.
        for (int i = 2; File.Exists(shortcutPath); i++) shortcutPath = Path.Combine(directory, "桌面陪伴 (" + i + ").lnk");
        // The shell object is created late-bound from its ProgID, and passing true makes a missing
        // ProgID throw.
        object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
        dynamic link = null;
        try {
            link = ((dynamic)shell).CreateShortcut(shortcutPath);
            link.TargetPath = exe;
            link.WorkingDirectory = Path.GetDirectoryName(exe);
            link.Description = "桌面陪伴";
            // ",0" takes the first icon embedded in the executable.
            link.IconLocation = exe + ",0";
            link.Save();
        } finally {
            // Both COM objects are released even when Save throws.
            if (link != null) Marshal.FinalReleaseComObject((object)link);
            Marshal.FinalReleaseComObject(shell);
        }
        return shortcutPath;
    }

    /// <summary>
    /// The error icon is the default, and the launch failure passes a warning icon instead.
    /// </summary>
    void Fail(string message, MessageBoxIcon icon = MessageBoxIcon.Error) {
        MessageBox.Show(this, message, "桌面陪伴安装程序", MessageBoxButtons.OK, icon);
    }
}
