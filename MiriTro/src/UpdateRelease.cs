/*
 * Finds a release source from a two-line configuration file, fetches a signed manifest over HTTPS
 * or from a rooted local or UNC path, and checks its RSA SHA-256 signature, version and file list.
 * Download stages every listed file in a fresh .update-<guid> folder beside the app, checking each
 * file's size and SHA-256 and the executable's assembly version. LaunchHelper copies the running
 * executable into that folder and starts it with its own process id and start time. RunHelper,
 * running from there, waits for that process to end, takes the named mutex, re-verifies everything
 * and swaps the files in, undoing them in reverse if any swap fails. PlainPath is called on the
 * paths touched so that no step passes through a reparse point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace MiriTro {
    internal static class UpdateRelease {
        internal const string Executable = "NekoDeskPet.exe";
        internal const string SourceFile = "update-source.txt";
        internal const string ManifestFile = "latest.txt";
        /// <summary>
        /// Limits: the manifest envelope may be at most 64 KiB, with at most 240 files, each at
        /// most 64 MiB and at most 160 MiB together. Parse, Copy and Read enforce them.
        /// </summary>
        private const int ManifestLimit = 64 * 1024;
        private const int MaxFiles = 240;
        private const int FileLimit = 64 * 1024 * 1024;
        private const int TotalLimit = 160 * 1024 * 1024;
        /// <summary>
        /// Strict UTF-8 with no BOM emitted, so invalid bytes in the configuration or the manifest
        /// throw instead of being replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Exactly 64 lowercase hex characters, the same form Verify builds from a SHA-256 digest.
        /// </summary>
        private static readonly Regex Hex = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
        private static readonly Regex VersionPattern = new Regex(@"^\d{1,5}\.\d{1,5}\.\d{1,5}\.\d{1,5}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// One path segment: it starts with a letter or digit and is at most 80 characters of
        /// letters, digits, underscore, space, dot or hyphen. This rules out "..", backslashes and
        /// colons.
        /// </summary>
        private static readonly Regex Part = new Regex("^[a-zA-Z0-9][a-zA-Z0-9_ .-]{0,79}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Windows reserved device names, alone or followed by a dot, such as "COM1" or "nul.txt".
        /// </summary>
        private static readonly Regex Device = new Regex(@"^(CON|NUL|AUX|PRN|COM[0-9]|LPT[0-9])(\.|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// The only root-level names a manifest may list outside the assets and source folders;
        /// Allowed compares them with ordinal case.
        /// </summary>
        private static readonly string[] RootFiles = { Executable, "使用说明.md", "桌面陪伴·功能地图.html", "桌面陪伴用户使用手册.docx", "桌面陪伴用户使用手册.pdf", "发布更新.md" };
        /// <summary>
        /// The helper is a copy of the installed executable, so inside RunHelper this is the
        /// version the installed file must still have.
        /// </summary>
        internal static readonly Version Current = typeof(UpdateRelease).Assembly.GetName().Version;

        /// <summary>
        /// A release location plus its key. An absolute https URL with no user info, query or
        /// fragment becomes a base URL, and url is left null for a drive or UNC path. That null is
        /// what makes Copy read files instead of making requests.
        /// </summary>
        internal sealed class Source {
            internal readonly string Address;
            internal readonly string Key;
            private readonly Uri url;
            internal Source(string address, string key) {
                Uri web;
                if (Uri.TryCreate(address, UriKind.Absolute, out web) && web.Scheme == Uri.UriSchemeHttps
                    && web.Host.Length > 0 && web.UserInfo.Length == 0 && web.Query.Length == 0 && web.Fragment.Length == 0) {
                    url = new Uri(web.AbsoluteUri.TrimEnd('/') + "/");
                    Address = url.AbsoluteUri;
                } else if (!address.StartsWith(@"\\?\", StringComparison.Ordinal) && !address.StartsWith(@"\\.\", StringComparison.Ordinal)
                    && !address.Contains("://") && Path.IsPathRooted(address) && (address.StartsWith(@"\\", StringComparison.Ordinal) || Regex.IsMatch(address, @"^[a-zA-Z]:\\"))) {
                    Address = Path.GetFullPath(address);
                } else {
                    throw new InvalidDataException("source");
                }
                // PublicKey checks the key and throws if it is invalid. Only the normalized public
                // XML is kept, so Parse can build a new provider each time.
                using (var rsa = PublicKey(key)) { Key = rsa.ToXmlString(false); }
            }
            /// <summary>
            /// Streams a slash-separated relative path into output and throws if more than limit
            /// bytes arrive or the deadline passes.
            /// </summary>
            internal void Copy(string relative, Stream output, int limit, long deadline) {
                if (url == null) {
                    using (var input = File.OpenRead(Path.Combine(Address, relative.Replace('/', '\\')))) { Read(input, output, limit, deadline); }
                    return;
                }
                // Each segment is escaped on its own, so slashes stay separators while spaces and
                // non-ASCII characters are percent-encoded; for example, assets/a b.png becomes
                // assets/a%20b.png.
                Uri target = new Uri(url, string.Join("/", relative.Split('/').Select(Uri.EscapeDataString)));
                var request = (HttpWebRequest)WebRequest.Create(target);
                // With redirects off, a 3xx response reaches the status check below and is
                // rejected like any other non-200 status.
                request.AllowAutoRedirect = false;
                // The connect timeout is at most 8 s and never later than the shared deadline.
                // Remaining throws if that deadline has already passed.
                request.Timeout = Math.Min(8000, Remaining(deadline));
                request.ReadWriteTimeout = 6000;
                request.UserAgent = "DesktopCompanion/" + Current;
                request.KeepAlive = false;
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                using (var response = (HttpWebResponse)request.GetResponse()) {
                    // A declared length over the limit is refused up front. An unknown length (-1)
                    // passes this check, and Read then enforces the limit while streaming.
                    if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit) { throw new InvalidDataException("response"); }
                    using (var input = response.GetResponseStream()) { Read(input, output, limit, deadline); }
                }
            }
        }

        /// <summary>
        /// One manifest row: a relative slash path, a lowercase SHA-256 hex string and the exact
        /// size in bytes.
        /// </summary>
        internal sealed class Item {
            internal readonly string Path;
            internal readonly string Hash;
            internal readonly int Size;
            internal Item(string path, string hash, int size) { Path = path; Hash = hash; Size = size; }
        }
        /// <summary>
        /// A verified release. The raw signed envelope is kept so Download can store it and Apply
        /// can verify it again.
        /// </summary>
        internal sealed class Offer {
            internal readonly Version Version;
            internal readonly List<Item> Files;
            internal readonly byte[] Envelope;
            internal Offer(Version version, List<Item> files, byte[] envelope) { Version = version; Files = files; Envelope = envelope; }
        }
        /// <summary>
        /// Accepts only public-key XML made of a modulus and an exponent, at most 2500 characters
        /// and at least 2048 bits; any private element fails the regex. The provider is not
        /// persisted and is disposed on failure, and callers dispose the one returned.
        /// </summary>
        private static RSACryptoServiceProvider PublicKey(string key) {
            if (key == null || key.Length > 2500 || !Regex.IsMatch(key,
                @"\A<RSAKeyValue><Modulus>[A-Za-z0-9+/=]+</Modulus><Exponent>[A-Za-z0-9+/=]+</Exponent></RSAKeyValue>\z")) { throw new InvalidDataException("public key"); }
            var rsa = new RSACryptoServiceProvider(new CspParameters(24));
            rsa.PersistKeyInCsp = false;
            try {
                rsa.FromXmlString(key);
                if (!rsa.PublicOnly || rsa.KeySize < 2048) { throw new InvalidDataException("public key size"); }
                return rsa;
            } catch {
                rsa.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Returns a Stopwatch timestamp ms milliseconds from now. For example, 12000 ms at a 10
        /// MHz frequency adds 120,000,000 ticks.
        /// </summary>
        private static long Deadline(int ms) { return Stopwatch.GetTimestamp() + Stopwatch.Frequency * ms / 1000; }
        /// <summary>
        /// Returns the whole milliseconds left and throws TimeoutException once fewer than 1
        /// remain, so callers abort at the deadline.
        /// </summary>
        private static int Remaining(long deadline) {
            long left = (deadline - Stopwatch.GetTimestamp()) * 1000 / Stopwatch.Frequency;
            if (left < 1) { throw new TimeoutException(); }
            return (int)left;
        }
        /// <summary>
        /// Copies in 32 KiB chunks, checking the deadline before each read and the running total
        /// after it. For example, with limit 40000 the second chunk brings the total to 65536 and
        /// throws before that chunk is written.
        /// </summary>
        private static void Read(Stream input, Stream output, int limit, long deadline) {
            var buffer = new byte[32 * 1024];
            int total = 0;
            while (true) {
                Remaining(deadline);
                int count = input.Read(buffer, 0, buffer.Length);
                if (count == 0) { return; }
                total += count;
                if (total > limit) { throw new InvalidDataException("size"); }
                output.Write(buffer, 0, count);
            }
        }
        /// <summary>
        /// Reads a local file entirely, within limit bytes and 8 seconds.
        /// </summary>
        private static byte[] Small(string file, int limit) {
            using (var input = File.OpenRead(file))
            using (var output = new MemoryStream()) { Read(input, output, limit, Deadline(8000)); return output.ToArray(); }
        }
        /// <summary>
        /// Returns null if the file is absent or holds only blank and # lines. Otherwise it needs
        /// exactly two significant lines, the address and then the key. Lines are trimmed, so CRLF
        /// endings work.
        /// </summary>
        internal static Source Configured(string root) {
            string file = Path.Combine(root, SourceFile);
            if (!File.Exists(file)) { return null; }
            string text = Utf8.GetString(Small(file, 4096)).TrimStart('\uFEFF');
            string[] lines = text.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith("#", StringComparison.Ordinal)).ToArray();
            if (lines.Length == 0) { return null; }
            if (lines.Length != 2) { throw new InvalidDataException("configuration"); }
            return new Source(lines[0], lines[1]);
        }
        /// <summary>
        /// Fetches and verifies the manifest within 12 s. An offer is returned only if it is
        /// strictly newer than installed; an equal or older signed release gives null, and bad data
        /// throws.
        /// </summary>
        internal static Offer Check(Source source, Version installed) {
            using (var envelope = new MemoryStream()) {
                source.Copy(ManifestFile, envelope, ManifestLimit, Deadline(12000));
                Offer offer = Parse(envelope.ToArray(), source.Key);
                return offer.Version > installed ? offer : null;
            }
        }
        /// <summary>
        /// Root names come from RootFiles. Any other path needs 2 to 5 segments under assets or
        /// source and at most 180 characters, and each segment must match Part, not end in a dot or
        /// space, and not be a device name. The extension must also be on the folder's list:
        /// source/App/Main.cs passes, while assets/x.exe and source/../x.cs fail.
        /// </summary>
        internal static bool Allowed(string path) {
            if (RootFiles.Contains(path, StringComparer.Ordinal)) { return true; }
            string[] parts = path.Split('/');
            if (parts.Length < 2 || parts.Length > 5 || path.Length > 180 || (parts[0] != "assets" && parts[0] != "source")) { return false; }
            if (parts.Any(x => !Part.IsMatch(x) || x.EndsWith(".") || x.EndsWith(" ") || Device.IsMatch(x))) { return false; }
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return parts[0] == "assets"
                ? new[] { ".png", ".svg", ".ico", ".txt", ".md" }.Contains(ext)
                : new[] { ".cs", ".ps1", ".py", ".txt", ".png", ".svg", ".ico", ".manifest", ".md" }.Contains(ext);
        }
        /// <summary>
        /// The envelope is a base64 signature line, then an LF, then the signed payload. The
        /// payload is a version=a.b.c.d line followed by one tab-separated row of hash, size and
        /// path per file.
        /// </summary>
        internal static Offer Parse(byte[] envelope, string key) {
            if (envelope.Length > ManifestLimit) { throw new InvalidDataException("manifest size"); }
            // The first LF ends the signature line and must be at byte 1 to 1024, so an empty
            // first line or no LF at all (-1) fails.
            int divider = Array.IndexOf(envelope, (byte)10);
            if (divider < 1 || divider > 1024) { throw new InvalidDataException("signature"); }
            byte[] signature = Convert.FromBase64String(Utf8.GetString(envelope, 0, divider).TrimEnd('\r'));
            var payload = new byte[envelope.Length - divider - 1];
            Buffer.BlockCopy(envelope, divider + 1, payload, 0, payload.Length);
            using (var rsa = PublicKey(key)) {
                // The signature covers every payload byte exactly, line endings included, so it is
                // checked before anything is parsed.
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) { throw new CryptographicException("signature"); }
            }
            // Trailing line breaks are trimmed so a final LF does not become an empty row, which
            // would fail the file-list check.
            string text = Utf8.GetString(payload).TrimEnd('\n', '\r');
            var lines = text.Split('\n');
            Version version;
            // The line-count test in this condition limits the payload to 240 rows plus the
            // version line.
            string versionLine = lines[0].TrimEnd('\r');
            if (!versionLine.StartsWith("version=", StringComparison.Ordinal) || !VersionPattern.IsMatch(versionLine.Substring(8))
                || !Version.TryParse(versionLine.Substring(8), out version) || versionLine.Substring(8) != version.ToString(4) || lines.Length > MaxFiles + 1) {
                throw new InvalidDataException("version");
            }
            var files = new List<Item>();
            // Names must be unique ignoring case, because Windows paths are case-insensitive; for
            // example, assets/A.png and assets/a.png collide.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (string row in lines.Skip(1)) {
                string line = row.TrimEnd('\r');
                string[] pieces = line.Split('\t');
                int size;
                // The running total is updated inside the condition, one row at a time.
                // NumberStyles.None rejects signs, spaces and separators, and sizes must be
                // between 1 byte and 64 MiB.
                if (pieces.Length != 3 || !Hex.IsMatch(pieces[0]) || !int.TryParse(pieces[1], NumberStyles.None, CultureInfo.InvariantCulture, out size)
                    || size <= 0 || size > FileLimit || !Allowed(pieces[2]) || !names.Add(pieces[2]) || (total += size) > TotalLimit) {
                    throw new InvalidDataException("file list");
                }
                files.Add(new Item(pieces[2], pieces[0], size));
            }
            // The executable is required because Download and Apply both check its assembly
            // version.
            if (!names.Contains(Executable)) { throw new InvalidDataException("executable missing"); }
            return new Offer(version, files, envelope);
        }
        private static string LocalFile(string root, string relative) { return Path.Combine(root, relative.Replace('/', '\\')); }
        /// <summary>
        /// Walks from the full path up to the drive or share root and throws IOException if any
        /// existing part is a reparse point, such as a symlink or junction. Missing parts are
        /// skipped, so a path not yet created passes.
        /// </summary>
        internal static void PlainPath(string file) {
            for (string cursor = Path.GetFullPath(file); !string.IsNullOrEmpty(cursor); cursor = Path.GetDirectoryName(cursor)) {
                try {
                    if ((File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0) { throw new IOException("reparse point"); }
                } catch (FileNotFoundException) {
                } catch (DirectoryNotFoundException) {
                }
            }
        }
        /// <summary>
        /// The size is compared before hashing. BitConverter's uppercase hex with dashes is
        /// converted to the manifest's lowercase form.
        /// </summary>
        private static void Verify(string file, Item item) {
            PlainPath(file);
            using (var input = File.OpenRead(file))
            using (var sha = SHA256.Create()) {
                if (input.Length != item.Size || BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant() != item.Hash) {
                    throw new InvalidDataException("file digest: " + item.Path);
                }
            }
        }
        /// <summary>
        /// Reads the version from assembly metadata, so the file must be a .NET assembly; a
        /// mismatch throws.
        /// </summary>
        private static void VerifyVersion(string path, Version expected) {
            if (AssemblyName.GetAssemblyName(path).Version != expected) { throw new InvalidDataException("file version"); }
        }
        /// <summary>
        /// Writes each file under stage\files, verifies it, checks the executable's version, then
        /// saves the envelope as latest.txt for Apply. All files share one 120 s deadline. On any
        /// failure the stage is discarded and the exception rethrown; on success the stage path
        /// goes to LaunchHelper.
        /// </summary>
        internal static string Download(string root, Source source, Offer offer) {
            string stage = Path.Combine(root, ".update-" + Guid.NewGuid().ToString("N"));
            PlainPath(root);
            Directory.CreateDirectory(stage);
            try {
                string files = Path.Combine(stage, "files");
                long deadline = Deadline(120000);
                foreach (Item item in offer.Files) {
                    string output = LocalFile(files, item.Path);
                    PlainPath(output);
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                    // CreateNew throws if the file already exists, so nothing in the stage is
                    // overwritten.
                    using (var stream = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        // The limit is the declared size, so a longer download fails while
                        // streaming, and Verify catches a shorter one.
                        source.Copy("releases/" + offer.Version.ToString(4) + "/" + item.Path, stream, item.Size, deadline);
                    }
                    Verify(output, item);
                }
                VerifyVersion(LocalFile(files, Executable), offer.Version);
                File.WriteAllBytes(Path.Combine(stage, ManifestFile), offer.Envelope);
                return stage;
            } catch {
                Discard(stage, offer);
                throw;
            }
        }
        /// <summary>
        /// Deletes only the listed files, latest.txt, helper.exe, their parent folders (deepest
        /// first, by path length) and the stage itself. The folder deletes are not recursive, so
        /// any extra content makes cleanup stop. IO and access errors are swallowed, which leaves
        /// leftovers behind.
        /// </summary>
        internal static void Discard(string stage, Offer offer) {
            try {
                PlainPath(stage);
                var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string files = Path.Combine(stage, "files");
                directories.Add(files);
                foreach (Item item in offer.Files) {
                    string path = LocalFile(files, item.Path);
                    PlainPath(path);
                    if (File.Exists(path)) { File.Delete(path); }
                    // Adds every ancestor below files; for example, files\assets\img\a.png adds
                    // files\assets\img and files\assets.
                    for (string parent = Path.GetDirectoryName(path); parent.Length > files.Length; parent = Path.GetDirectoryName(parent)) { directories.Add(parent); }
                }
                // File.Delete does not throw for a missing file, so these lines also work after an
                // early Download failure.
                File.Delete(Path.Combine(stage, ManifestFile));
                File.Delete(Path.Combine(stage, "helper.exe"));
                foreach (string directory in directories.OrderByDescending(x => x.Length)) { if (Directory.Exists(directory)) { Directory.Delete(directory); } }
                Directory.Delete(stage);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }
        /// <summary>
        /// Copies the running executable into the stage as helper.exe and starts it with this
        /// process's id and UTC start ticks. The ticks let the helper tell this process apart from
        /// a later one that reuses the id, and the helper waits up to 15 s for this process to
        /// exit.
        /// </summary>
        internal static void LaunchHelper(string stage) {
            using (Process current = Process.GetCurrentProcess()) {
                string helper = Path.Combine(stage, "helper.exe");
                PlainPath(helper);
                // File.Copy without overwrite throws if helper.exe is already in the stage.
                File.Copy(Program.Exe, helper);
                var info = new ProcessStartInfo(helper, "--apply-update " + current.Id + " " + current.StartTime.ToUniversalTime().Ticks);
                info.WorkingDirectory = stage;
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                using (Process started = Process.Start(info)) { if (started == null) { throw new IOException("helper did not start"); } }
            }
        }
        /// <summary>
        /// Runs only as helper.exe inside a .update-&lt;32 hex&gt; folder, and returns 2 otherwise
        /// or on bad numbers. It returns 0 after a successful update and 1 after showing a failure
        /// message.
        /// </summary>
        internal static int RunHelper(string[] args) {
            string stageName = Path.GetFileName(Path.GetDirectoryName(Program.Exe));
            if (!Regex.IsMatch(stageName, @"^\.update-[0-9a-f]{32}$") || Path.GetFileName(Program.Exe) != "helper.exe") { return 2; }
            string stage = Path.GetDirectoryName(Program.Exe);
            string root = Path.GetDirectoryName(stage);
            string exe = Path.Combine(root, Executable);
            Version original = Current;
            bool replaced = false;
            try {
                int pid;
                long started;
                // args[0] is the --apply-update flag. With fewer than three arguments this line
                // throws inside the try, ending in the failure path with 1.
                if (!int.TryParse(args[1], out pid) || !long.TryParse(args[2], out started) || pid <= 0 || started <= 0) { return 2; }
                PlainPath(stage);
                PlainPath(exe);
                try {
                    // The helper waits only if the process with that id also has the same start
                    // time; otherwise the id was reused and there is nothing to wait for.
                    // GetProcessById throws ArgumentException when no such process runs, and
                    // StartTime throws InvalidOperationException when it exits in between; both
                    // count as already exited.
                    using (Process previous = Process.GetProcessById(pid))
                    if (previous.StartTime.ToUniversalTime().Ticks == started && !previous.WaitForExit(15000)) { throw new TimeoutException(); }
                } catch (ArgumentException) {
                } catch (InvalidOperationException) {
                }
                // Set before applying so any later failure still restarts the installed
                // executable, which Apply has either fully swapped or rolled back.
                replaced = true;
                // The source is read again from root, so the staged manifest is checked with the
                // installed configuration's key. A missing configuration makes Apply throw.
                ApplyWithLock(root, stage, Configured(root), original);
            } catch (Exception) {
                if (replaced) { Restart(root, exe); }
                MessageBox.Show(DesktopSettingsText.Get("UpdateInstallFailed"), "桌面陪伴");
                return 1;
            }
            Restart(root, exe);
            return 0;
        }
        /// <summary>
        /// A failure to start only shows a message, so the helper's return code is unchanged.
        /// </summary>
        private static void Restart(string root, string exe) {
            try {
                var info = new ProcessStartInfo(exe);
                info.WorkingDirectory = root;
                info.UseShellExecute = false;
                using (Process.Start(info)) { }
            } catch (Exception) { MessageBox.Show(DesktopSettingsText.Get("UpdateRestart"), "桌面陪伴"); }
        }
        /// <summary>
        /// Holds the named mutex while Apply runs and throws if it cannot be taken within 5 s. An
        /// abandoned mutex still counts as acquired, and it is released in finally.
        /// </summary>
        private static void ApplyWithLock(string root, string stage, Source source, Version original) {
            using (var mutex = new Mutex(false, Program.MutexName)) {
                bool own;
                try { own = mutex.WaitOne(5000); } catch (AbandonedMutexException) { own = true; }
                if (!own) { throw new IOException("application is running"); }
                try { Apply(root, stage, source, original); } finally { mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Everything is checked before any file is touched: the installed version, the manifest
        /// signature and its newer version, every staged file, and plain destination paths. Files
        /// are then moved in with originals backed up under stage\previous. If any move fails, the
        /// finished ones are undone newest first and the error rethrown.
        /// </summary>
        internal static void Apply(string root, string stage, Source source, Version original) {
            if (source == null) { throw new InvalidDataException("release source"); }
            string current = LocalFile(root, Executable);
            string files = Path.Combine(stage, "files");
            string previous = Path.Combine(stage, "previous");
            PlainPath(current); PlainPath(stage); PlainPath(previous);
            // Confirms the installed executable is still the version the helper was copied from,
            // so a changed install is not overwritten.
            VerifyVersion(current, original);
            string manifest = Path.Combine(stage, ManifestFile);
            PlainPath(manifest);
            Offer offer = Parse(Small(manifest, ManifestLimit), source.Key);
            if (offer.Version <= original) { throw new InvalidDataException("not newer"); }
            foreach (Item item in offer.Files) { Verify(LocalFile(files, item.Path), item); PlainPath(LocalFile(root, item.Path)); }
            VerifyVersion(LocalFile(files, Executable), offer.Version);
            var replaced = new List<Tuple<string, string, bool>>();
            try {
                // The sort key puts the executable last, and OrderBy is stable, so the executable
                // is replaced only after every other file has succeeded.
                foreach (Item item in offer.Files.OrderBy(item => item.Path == Executable ? 1 : 0)) {
                    string output = LocalFile(root, item.Path);
                    string old = LocalFile(previous, item.Path);
                    string next = LocalFile(files, item.Path);
                    PlainPath(old);
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                    bool existed = File.Exists(output);
                    if (existed) {
                        Directory.CreateDirectory(Path.GetDirectoryName(old));
                        // File.Replace puts next in place of output and keeps the original at old,
                        // ignoring metadata merge errors. Rollback restores from that backup.
                        File.Replace(next, output, old, true);
                    } else {
                        // A file with no previous version is moved in, so rollback deletes it
                        // instead of restoring it.
                        File.Move(next, output);
                    }
                    replaced.Add(Tuple.Create(output, old, existed));
                }
            } catch {
                for (int i = replaced.Count - 1; i >= 0; i--) {
                    var pair = replaced[i];
                    try {
                        // Each entry's errors are ignored so the remaining entries still roll
                        // back.
                        if (pair.Item3) { File.Replace(pair.Item2, pair.Item1, null, true); } else { File.Delete(pair.Item1); }
                    } catch (IOException) {
                    } catch (UnauthorizedAccessException) {
                    }
                }
                throw;
            }
        }
    }
}
