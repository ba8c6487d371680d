/*
 * Tests update checks and downloads against a local HttpListener. The constructor finds a free
 * port, listens on it, and starts a background thread that answers each request with the bytes
 * stored in `files` under the request path, or with 404 when there are none. Tests fill `files`
 * before making requests. Dispose closes the listener, which makes GetContext throw and ends the
 * thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace SpeedMeter.Tests
{
    // Against a small update server of the test's own on 127.0.0.1.
    public class UpdaterTests : IDisposable
    {
        readonly HttpListener server = new HttpListener();
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        readonly string url;

        public UpdaterTests()
        {
            // Port 0 lets the system pick an unused port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            // The port is released so that HttpListener can take it.
            free.Stop();
            server.Prefixes.Add(url);
            server.Start();
            var t = new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = server.GetContext();
                        byte[] body;
                        // Keys are absolute paths such as "/new.txt".
                        if (!files.TryGetValue(c.Request.Url.AbsolutePath, out body)) c.Response.StatusCode = 404;
                        else c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                }
                catch { }
            });
            // As a background thread, it does not keep the test process alive.
            t.IsBackground = true;
            t.Start();
        }

        public void Dispose() { server.Close(); }

        [Fact]
        public void OnlyANewerVersionThatIsNotSkippedIsOfferedToAnAutomaticCheck()
        {
            // Notes appears twice, and both lines are expected to end up in u.Notes.
            files["/new.txt"] = Encoding.UTF8.GetBytes("Version=1.2.0\r\nNotes=Faster start\r\nNotes=Fixes\r\n");
            files["/same.txt"] = Encoding.UTF8.GetBytes("Version=" + Program.Version + "\n");
            var s = new Settings();
            UpdateInfo u = Updater.Fetch(url + "new.txt");
            // The false argument marks an automatic check, which offers a newer version unless it
            // is skipped.
            Assert.True(Updater.Offered(u, s, false));
            Assert.Contains("Faster start", u.Notes);
            Assert.Contains("Fixes", u.Notes);
            // The running version itself is not offered.
            Assert.False(Updater.Offered(Updater.Fetch(url + "same.txt"), s, false));
            s.SkipVersion = "1.2.0";
            Assert.False(Updater.Offered(u, s, false));
            // With true, the skipped version is still offered.
            Assert.True(Updater.Offered(u, s, true));
            // A 404 from the server surfaces as a WebException.
            Assert.ThrowsAny<WebException>(delegate { Updater.Fetch(url + "missing.txt"); });
        }

        [Fact]
        public void ADownloadIsKeptOnlyWhenItsHashMatches()
        {
            byte[] setup = Encoding.UTF8.GetBytes("setup");
            files["/setup.exe"] = setup;
            var u = new UpdateInfo();
            u.Url = url + "setup.exe";
            // "00" can't match a SHA-256 digest, so the download is expected to fail and leave no
            // file.
            u.Sha256 = "00";
            string file = Path.Combine(Path.GetTempPath(), "speedmeter-test-setup.exe");
            Assert.False(Updater.Download(u, file, delegate(int pct) { }));
            Assert.False(File.Exists(file));
            // The accepted form is lowercase hex without dashes.
            using (SHA256 sha = SHA256.Create()) u.Sha256 = BitConverter.ToString(sha.ComputeHash(setup)).Replace("-", "").ToLowerInvariant();
            Assert.True(Updater.Download(u, file, delegate(int pct) { }));
            Assert.Equal(setup, File.ReadAllBytes(file));
            File.Delete(file);
        }
    }
}
