/*
 * Exercises the signed update flow: reading the update source file, parsing a signed release list,
 * and checking, downloading and applying a release served from a local folder over HTTPS. Each
 * test instance gets its own temporary folder, created in the constructor and deleted with all its
 * contents in Dispose. Envelope and Row build release lists by hand with a per-run RSA key, so
 * tests can alter the signature, hash or length. Program generates real executables with chosen
 * assembly versions, so Apply's result can be read back from the installed file's version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Xunit;

namespace MiriTro.Tests
{
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// One 2048-bit key pair is shared by all tests, and only its public half, as XML, is
        /// passed to the code under test.
        /// </summary>
        static readonly RSACryptoServiceProvider Signer = new RSACryptoServiceProvider(2048);
        static readonly string Key = Signer.ToXmlString(false);
        readonly string work = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"));

        public UpdateTests()
        {
            Directory.CreateDirectory(work);
        }

        public void Dispose()
        {
            Directory.Delete(work, true);
        }

        static byte[] Envelope(string payload)
        {
            byte[] body = Encoding.UTF8.GetBytes(payload);
            // The list format is the base64 RSA signature over the SHA-256 of the body, a newline,
            // then the body bytes themselves.
            byte[] head = Encoding.ASCII.GetBytes(Convert.ToBase64String(Signer.SignData(body, CryptoConfig.MapNameToOID("SHA256"))) + "\n");
            return head.Concat(body).ToArray();
        }

        static string Row(byte[] data, string path)
        {
            using (var sha = SHA256.Create())
            {
                // Each row holds the lowercase hex SHA-256, a tab, the byte length, a tab, and the
                // relative path.
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant() + "\t" + data.Length + "\t" + path;
            }
        }

        /// <summary>
        /// An empty assembly named NekoDeskPet with the given version stands in for the program.
        /// </summary>
        static byte[] Program(string folder, Version version)
        {
            Directory.CreateDirectory(folder);
            // Save access writes the dynamic assembly to disk, so its bytes and version can be
            // read like a built program.
            AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(
                new AssemblyName("NekoDeskPet") { Version = version }, AssemblyBuilderAccess.Save, folder);
            builder.DefineDynamicModule("NekoDeskPet", "NekoDeskPet.exe").DefineType("Empty").CreateType();
            builder.Save("NekoDeskPet.exe");
            return File.ReadAllBytes(Path.Combine(folder, "NekoDeskPet.exe"));
        }

        [Fact]
        public void ConfiguredNeedsNothingOrExactlyAnAddressAndAKey()
        {
            // With no source file, Configured returns null.
            Assert.Null(UpdateRelease.Configured(work));
            string file = Path.Combine(work, "update-source.txt");
            // The source file copied unchanged from the project's release folder also yields null.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "MiriTro", "release", "update-source.txt"), file);
            Assert.Null(UpdateRelease.Configured(work));
            File.AppendAllText(file, "https://updates.invalid/pet\n");
            // An address without a key is an error rather than a missing source.
            Assert.Throws<InvalidDataException>(() => UpdateRelease.Configured(work));
            File.AppendAllText(file, Key + "\r\n");
            // A trailing slash is added to the address, and CRLF after the key is accepted.
            Assert.Equal("https://updates.invalid/pet/", UpdateRelease.Configured(work).Address);
            File.WriteAllText(file, "http://updates.invalid/\n" + Key + "\n");
            // Plain http is rejected.
            Assert.Throws<InvalidDataException>(() => UpdateRelease.Configured(work));
        }

        [Fact]
        public void ParseAcceptsOnlyASignedWellFormedList()
        {
            string exe = Row(new byte[] { 1 }, "NekoDeskPet.exe"), readme = Row(new byte[] { 2 }, "assets/read me.txt");
            // The list mixes CRLF and LF line endings and keeps file order. A path may contain a
            // space and a folder.
            UpdateRelease.Offer offer = UpdateRelease.Parse(Envelope("version=1.2.3.4\n" + exe + "\r\n" + readme + "\n"), Key);
            Assert.Equal(new Version(1, 2, 3, 4), offer.Version);
            Assert.Equal(new[] { "NekoDeskPet.exe", "assets/read me.txt" }, offer.Files.Select(item => item.Path));
            byte[] tampered = Envelope("version=1.2.3.4\n" + exe);
            // Flipping one bit of the body breaks the signature, which is reported as a
            // cryptographic exception.
            tampered[tampered.Length - 1] ^= 1;
            Assert.ThrowsAny<CryptographicException>(() => UpdateRelease.Parse(tampered, Key));
            // Each of these payloads is signed correctly yet must be rejected. They have a
            // three-part version, a leading zero in a part, no main executable, an extra .exe
            // file, a path with '..', and a second entry naming the main executable in different
            // case.
            foreach (string payload in new[] { "version=1.2.3\n" + exe, "version=01.2.3.4\n" + exe, "version=1.2.3.4\n" + readme,
                "version=1.2.3.4\n" + exe + "\n" + Row(new byte[] { 3 }, "assets/tool.exe"),
                "version=1.2.3.4\n" + exe + "\n" + Row(new byte[] { 3 }, "source/../x.cs"),
                "version=1.2.3.4\n" + exe + "\n" + Row(new byte[] { 3 }, "nekodeskpet.exe") })
            {
                Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse(Envelope(payload), Key));
            }
        }

        [Fact]
        public void CheckDownloadAndApplyInstallASignedReleaseServedOverHttps()
        {
            string app = Path.Combine(work, "app"), release = Path.Combine(work, "site");
            Version installed = new Version(1, 0, 0, 0), offered = new Version(1, 2, 0, 0);
            Program(app, installed);
            byte[] exe = Program(Path.Combine(release, "releases", "1.2.0.0"), offered);
            // A non-ASCII file name checks that paths survive URL escaping between client and
            // server.
            byte[] guide = Encoding.UTF8.GetBytes("# 使用说明\n新版本");
            File.WriteAllBytes(Path.Combine(release, "releases", "1.2.0.0", "使用说明.md"), guide);
            // The served layout has latest.txt at the root and the release files under
            // releases/<version>/.
            File.WriteAllBytes(Path.Combine(release, "latest.txt"),
                Envelope("version=1.2.0.0\n" + Row(exe, "NekoDeskPet.exe") + "\n" + Row(guide, "使用说明.md") + "\n"));
            using (var server = new Server(release))
            {
                // The source file begins with a # line, and Configured still succeeds with it.
                File.WriteAllText(Path.Combine(app, "update-source.txt"), "# test release\nhttps://127.0.0.1:" + server.Port + "/\n" + Key + "\n");
                UpdateRelease.Source source = UpdateRelease.Configured(app);
                // Check returns null when the installed version already equals the offered one.
                Assert.Null(UpdateRelease.Check(source, offered));
                UpdateRelease.Offer offer = UpdateRelease.Check(source, installed);
                Assert.Equal(offered, offer.Version);
                // Download returns a stage path for the app folder. Apply installs it given a
                // freshly read source and the installed version.
                string stage = UpdateRelease.Download(app, source, offer);
                UpdateRelease.Apply(app, stage, UpdateRelease.Configured(app), installed);
            }
            // The installed executable now carries the offered version, and the extra file matches
            // byte for byte.
            Assert.Equal(offered, AssemblyName.GetAssemblyName(Path.Combine(app, "NekoDeskPet.exe")).Version);
            Assert.Equal(guide, File.ReadAllBytes(Path.Combine(app, "使用说明.md")));
        }

        [Fact]
        public void DownloadRefusesAFileThatDoesNotMatchTheListAndLeavesNoStage()
        {
            string app = Path.Combine(work, "app"), release = Path.Combine(work, "site");
            Directory.CreateDirectory(app);
            byte[] exe = Program(Path.Combine(release, "releases", "1.2.0.0"), new Version(1, 2, 0, 0));
            // The list describes the executable minus its last byte, so the served file's length
            // and hash disagree with its row.
            File.WriteAllBytes(Path.Combine(release, "latest.txt"), Envelope("version=1.2.0.0\n" + Row(exe.Take(exe.Length - 1).ToArray(), "NekoDeskPet.exe")));
            using (var server = new Server(release))
            {
                // This source is built directly, without a trailing slash on the address.
                var source = new UpdateRelease.Source("https://127.0.0.1:" + server.Port, Key);
                UpdateRelease.Offer offer = UpdateRelease.Check(source, new Version(1, 0, 0, 0));
                Assert.Throws<InvalidDataException>(() => UpdateRelease.Download(app, source, offer));
            }
            // After the failed download, nothing is left in the app folder.
            Assert.Empty(Directory.GetFileSystemEntries(app));
        }

        /// <summary>
        /// Serves the files of one folder over HTTPS on a loopback port with the test certificate.
        /// </summary>
        sealed class Server : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose a free port, which is read back into Port after Start.
            /// </summary>
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            readonly X509Certificate2 certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "loopback.pfx"), "test");
            readonly string root;
            internal readonly int Port;

            internal Server(string root)
            {
                this.root = root;
                ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // As a background thread, a blocked accept does not keep the test process alive.
                new Thread(Accept) { IsBackground = true }.Start();
            }

            void Accept()
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (SocketException)
                    {
                        return;
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                    // Each connection is served on the thread pool, so one client does not hold up
                    // later accepts.
                    ThreadPool.QueueUserWorkItem(delegate { Serve(client); });
                }
            }

            void Serve(TcpClient client)
            {
                using (client)
                using (var ssl = new SslStream(client.GetStream()))
                {
                    // The handshake uses the test certificate, asks for no client certificate and
                    // allows TLS 1.2 only.
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    var request = new List<byte>();
                    // The loop reads one byte at a time until the blank line that ends the
                    // headers. Request bodies are not read.
                    while (request.Count < 4 || Encoding.ASCII.GetString(request.Skip(request.Count - 4).ToArray()) != "\r\n\r\n")
                    {
                        int next = ssl.ReadByte();
                        if (next < 0)
                        {
                            // If the connection closes before the headers are complete, nothing is
                            // sent.
                            return;
                        }
                        request.Add((byte)next);
                    }
                    // The second token of the request line is the target path. It is unescaped and
                    // stripped of its leading slash to form a path under root.
                    string path = Encoding.ASCII.GetString(request.ToArray()).Split(' ')[1];
                    string file = Path.Combine(root, Uri.UnescapeDataString(path).TrimStart('/'));
                    byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
                    // Missing files get a 404 with an empty body. Content-Length together with
                    // Connection: close tells the client where the response ends.
                    byte[] head = Encoding.ASCII.GetBytes((File.Exists(file) ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") +
                        "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    ssl.Write(head, 0, head.Length);
                    ssl.Write(body, 0, body.Length);
                }
            }

            public void Dispose()
            {
                // Stopping the listener lets the accept thread exit.
                listener.Stop();
            }
        }
    }
}
