/*
 * Drives Updater end to end against a local HTTP folder server. FolderServer runs a background
 * accept loop that serves files from a temporary folder and records every request's Host header.
 * Publish fills that folder with a file list built by UpdateFileVersion. Each test starts the
 * updater, waits on an event raised from the updater's callbacks, bounded by one shared timeout,
 * then calls Close. The tests cover downloads into the updater folder, immediate installs, an
 * unreachable or broken list, and routing through a proxy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace UpdateLib.Tests
{
    // test helper: serves a folder over HTTP and records the Host header of each request
    public sealed class FolderServer : IDisposable
    {
        /// <summary>
        /// Prefixes must be added before Start, as the constructor does.
        /// </summary>
        private readonly HttpListener listener = new HttpListener();
        public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        /// <summary>
        /// FreePort runs once per server, so each instance listens on its own port.
        /// </summary>
        public readonly int Port = FreePort();
        /// <summary>
        /// Written by the serving thread and read by tests, so both sides lock it.
        /// </summary>
        public readonly List<string> Hosts = new List<string>();
        public readonly ManualResetEvent Requested = new ManualResetEvent(false);

        public FolderServer(string host)
        {
            // With host "*" the listener answers any Host header, which a proxy needs, because
            // proxied requests name the target host.
            listener.Prefixes.Add("http://" + host + ":" + Port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url
        {
            // Always the loopback address, whatever host the prefix was given.
            get { return "http://127.0.0.1:" + Port + "/"; }
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port. It is read and released at once
            // so the HttpListener can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Add(string path, string content)
        {
            string full = Path.Combine(Folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, content);
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // GetContext blocks until a request arrives and throws once the listener is
                    // closed, which ends the loop.
                    HttpListenerContext context = listener.GetContext();
                    lock (Hosts)
                        Hosts.Add(context.Request.Headers["Host"]);
                    // Set only after the host is recorded, so a waiter always finds at least one
                    // entry.
                    Requested.Set();
                    // The URL path, without its leading slash, is resolved inside Folder. A path
                    // with no file behind it gets 404.
                    string file = Path.Combine(Folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                    if (File.Exists(file))
                    {
                        byte[] data = File.ReadAllBytes(file);
                        context.Response.ContentLength64 = data.Length;
                        context.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    else
                        context.Response.StatusCode = 404;
                    // Close sends the response and frees the connection for the next request.
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        public void Dispose()
        {
            // Closing the listener makes the serving thread leave through the catch. The temporary
            // folder is left on disk.
            listener.Close();
        }
    }

    public class UpdaterTests
    {
        /// <summary>
        /// Bounds every wait, so a stuck updater fails an assert instead of hanging the run.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        private static string NewDirectory()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        // publishes a.txt and sub/b.txt, then bad.txt with a wrong MD5, in that order
        private static void Publish(FolderServer server, bool withBadFile)
        {
            // The list sits in the served folder under the updater's own file name, so the updater
            // finds it at the base URL.
            string list = Path.Combine(server.Folder, Updater.UpdaterFile);
            File.WriteAllText(list, "<FileListDetails />");
            server.Add("a.txt", "hello");
            server.Add("sub/b.txt", "world");
            Assert.True(UpdateFileList.UpdateFileVersion(list, "a.txt", new Version(1, 0, 0, 0)));
            Assert.True(UpdateFileList.UpdateFileVersion(list, "sub/b.txt", new Version(1, 0, 0, 0)));
            if (withBadFile)
            {
                server.Add("bad.txt", "served");
                Assert.True(UpdateFileList.UpdateFileVersion(list, "bad.txt", new Version(1, 0, 0, 0)));
                // The real hash of bad.txt is swapped for a wrong one in the list text, so its
                // download must fail the hash check.
                File.WriteAllText(list, File.ReadAllText(list).Replace(MiscLib.Encryption.MD5.ComputeFromFile(Path.Combine(server.Folder, "bad.txt")), "0123456789abcdef0123456789abcdef"));
            }
        }

        [Fact]
        public void ChecksAndDownloadsIntoUpdaterFolder()
        {
            using (FolderServer server = new FolderServer("127.0.0.1"))
            {
                Publish(server, true);
                string baseDirectory = NewDirectory();
                Updater updater = new Updater(server.Url, baseDirectory);
                // AutomaticDownload lets the download start with no BeforeDownload handler.
                updater.AutomaticDownload = true;
                List<string> states = new List<string>();
                List<string> log = new List<string>();
                DownloadEventArgs after = null;
                ManualResetEvent done = new ManualResetEvent(false);
                updater.Event_ColorLog += (color, text) => log.Add(text);
                updater.DownloadingFile += (sender, e) =>
                {
                    // Progress events are dropped, leaving only the order of start and outcome per
                    // file.
                    if (e.State != DownloadingFileState.Progress)
                        states.Add(e.FileEntry.FileName + " " + e.State);
                };
                updater.AfterDownload += (sender, e) =>
                {
                    after = e;
                    done.Set();
                };
                updater.StartUpdate();
                Assert.True(done.WaitOne(Timeout));
                // Close is called only after AfterDownload has fired.
                updater.Close();

                string downloads = Path.Combine(baseDirectory, Updater.UpdaterDownloadDir);
                // The downloaded list itself is kept in the download folder next to the files.
                Assert.True(File.Exists(Path.Combine(downloads, Updater.UpdaterFile)));
                Assert.Equal("hello", File.ReadAllText(Path.Combine(downloads, "a.txt")));
                Assert.Equal("world", File.ReadAllText(Path.Combine(downloads, "sub", "b.txt")));
                // A file failing the hash check is not left in the download folder.
                Assert.False(File.Exists(Path.Combine(downloads, "bad.txt")));
                Assert.Equal(new[] {
                    "a.txt Start", "a.txt Done", "sub/b.txt Start", "sub/b.txt Done", "bad.txt Start", "bad.txt InvalidHash" }, states);
                // One failed file is enough to make AfterDownload report Download as false, while
                // Files still holds all three.
                Assert.False(after.Download);
                Assert.Equal(3, after.Files.Length);
                // All three entries count as needed because the base directory starts empty.
                Assert.Contains(log, line => line.StartsWith("[Updater] AfterFilesCheck Count=3"));
            }
        }

        [Fact]
        public void UpdateImmediatelyMovesFilesIntoBaseDirectory()
        {
            using (FolderServer server = new FolderServer("127.0.0.1"))
            {
                Publish(server, false);
                // last, an entry that leads out of the Updater folder
                server.Add("outside.txt", "x");
                string list = Path.Combine(server.Folder, Updater.UpdaterFile);
                // The extra entry is inserted just before the closing tag, so it is the last file
                // the updater meets.
                File.WriteAllText(list, File.ReadAllText(list).Replace("</FileListDetails>",
                    "<File FilePath=\"../outside.txt\" FileSize=\"1\" FileMD5=\"9dd4e461268c8034f5c8564e155c67a6\" FileVersion=\"\" /></FileListDetails>"));
                string root = NewDirectory();
                // The base directory is one level below root, so a parent-relative path resolved
                // against it would land directly in root.
                string baseDirectory = Path.Combine(root, "app");
                Updater updater = new Updater(server.Url, baseDirectory);
                ManualResetEvent done = new ManualResetEvent(false);
                bool ok = true;
                List<string> states = new List<string>();
                updater.DownloadingFile += (sender, e) => states.Add(e.FileEntry.FileName + " " + e.State);
                // Setting Download to true here starts the download without AutomaticDownload.
                // UpdateImmediately on each entry sends it into the base directory instead of the
                // download folder.
                updater.BeforeDownload += (sender, e) =>
                {
                    foreach (UpdateFileEntry entry in e.Files)
                        entry.UpdateImmediately = true;
                    e.Download = true;
                };
                updater.AfterDownload += (sender, e) =>
                {
                    ok = e.Download;
                    done.Set();
                };
                updater.StartUpdate();
                Assert.True(done.WaitOne(Timeout));
                updater.Close();

                // The escaping entry fails, so AfterDownload reports false even though the other
                // files were placed.
                Assert.False(ok);
                Assert.Equal("hello", File.ReadAllText(Path.Combine(baseDirectory, "a.txt")));
                Assert.Equal("world", File.ReadAllText(Path.Combine(baseDirectory, "sub", "b.txt")));
                // The escaping entry is refused with an Error state instead of being written.
                Assert.Equal("../outside.txt Error", states.Last());
                // Both places the parent path could reach are checked: root itself and the base
                // directory.
                Assert.Empty(Directory.GetFiles(root));
                Assert.False(File.Exists(Path.Combine(baseDirectory, "outside.txt")));
            }
        }

        [Fact]
        public async Task UnreachableOrMalformedListRaisesExceptionAndCloseStops()
        {
            using (FolderServer server = new FolderServer("127.0.0.1"))
            {
                // The list lacks its closing tag, so reading it must fail.
                server.Add(Updater.UpdaterFile, "<FileListDetails>");
                // The first location is a fresh port with nothing listening; the second serves the
                // malformed list.
                foreach (string location in new[] { "http://127.0.0.1:" + FolderServer.FreePort() + "/", server.Url })
                {
                    Updater updater = new Updater(location, NewDirectory());
                    ManualResetEvent raised = new ManualResetEvent(false);
                    List<Color> colors = new List<Color>();
                    updater.Event_ColorLog += (color, text) => colors.Add(color);
                    updater.Exception += (sender, e) => raised.Set();
                    updater.StartUpdate();
                    Assert.True(raised.WaitOne(Timeout));
                    // Close runs on its own task so that a hanging Close fails the assert below
                    // instead of blocking the test.
                    Task close = Task.Run(() => updater.Close());
                    Assert.Same(close, await Task.WhenAny(close, Task.Delay(Timeout)));
                    // Each failure must also be logged in red.
                    Assert.Contains(Color.Red, colors);
                }
            }
        }

        [Fact]
        public void WebProxyCarriesRequests()
        {
            using (FolderServer proxy = new FolderServer("*"))
            {
                // The .invalid top-level name is reserved and never resolves, so a request can
                // only succeed through the proxy.
                Updater updater = new Updater("http://updates.invalid/", NewDirectory());
                // The proxy server listens on "*" because requests sent through a proxy carry the
                // target host, not 127.0.0.1.
                updater.WebProxy = new WebProxy("127.0.0.1", proxy.Port);
                updater.StartUpdate();
                Assert.True(proxy.Requested.WaitOne(Timeout));
                updater.Close();
                lock (proxy.Hosts)
                    Assert.Equal("updates.invalid", proxy.Hosts[0]);
            }
        }
    }
}
