/*
 * Runs the installer's unpack step inside a throwaway working directory and checks what it writes
 * and what it refuses. Each test gets a new instance, so the constructor makes a unique temporary
 * folder and switches the process into it, and Dispose switches back and deletes it. The current
 * directory is shared by the whole process, which is why the assembly attribute stops tests from
 * running in parallel.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

// The installer tests change the working directory, which Mono maps drive-letter paths below.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiriTro.Tests
{
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the directory in
        /// use before the switch below.
        /// </summary>
        readonly string previous = Environment.CurrentDirectory;
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every test instance gets its own
        /// folder name.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), "installer-" + Guid.NewGuid().ToString("N"));

        public InstallerTests()
        {
            Directory.CreateDirectory(work);
            Environment.CurrentDirectory = work;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previous;
            // The working directory is restored first so the process is no longer sitting in the
            // folder it is about to remove recursively.
            Directory.Delete(work, true);
        }

        [Fact]
        public void InstallUnpacksTheEmbeddedPayloadAndReturnsTheProgram()
        {
            // InstallFiles returns the full path of the unpacked program, and its folder is where
            // every other payload file is expected.
            string exe = InstallForm.InstallFiles(@"C:\桌面陪伴");
            string folder = Path.GetDirectoryName(exe);
            Assert.Equal("NekoDeskPet.exe", Path.GetFileName(exe));
            foreach (string name in new[] { "NekoDeskPet.exe", "update-source.txt", "使用说明.md", "桌面陪伴·功能地图.html",
                "桌面陪伴用户使用手册.docx", "桌面陪伴用户使用手册.pdf", "发布更新.md", "assets/portraits-preview.png" })
            {
                // The file name is the failure message, so a missing or empty entry is named; the
                // last entry also checks that a subfolder is unpacked.
                Assert.True(new FileInfo(Path.Combine(folder, name)).Length > 0, name);
            }
            // GetAssemblyName throws unless the file is a managed assembly, so this proves the
            // program was written out whole.
            Assert.Equal("NekoDeskPet", AssemblyName.GetAssemblyName(exe).Name);
            // Exactly one folder under the work directory shows the drive-letter path ended up
            // inside it.
            Assert.Single(Directory.GetDirectories(work));
        }

        [Fact]
        public void RelativeAndNonEmptyFoldersAreRefused()
        {
            Assert.Contains("完整的本机安装路径", Assert.Throws<IOException>(() => InstallForm.InstallFiles(@"桌面陪伴\app")).Message);
            string exe = InstallForm.InstallFiles(@"C:\桌面陪伴");
            // A second install into the same folder fails with a message different from the
            // relative-path refusal.
            Assert.Contains("这里已有桌面陪伴", Assert.Throws<IOException>(() => InstallForm.InstallFiles(@"C:\桌面陪伴")).Message);
            File.Delete(exe);
            // With only the program deleted, the folder still holds the other payload files, so
            // the refusal is for any non-empty folder.
            Assert.Contains("此文件夹已有内容", Assert.Throws<IOException>(() => InstallForm.InstallFiles(@"C:\桌面陪伴")).Message);
        }
    }
}
