/*
 * End-to-end tests that drive FtpManager as a host application would, against the shared FTP
 * server. They check outcomes both through the manager's events and in the server's folder on
 * disk. xUnit makes a new instance for each test, and the constructor empties that folder, so no
 * test sees another's files. The manager works on its own threads, so most checks poll with
 * WaitFor instead of asserting at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using PrimeWorks.CommonData;
using Valmebex.Communications.FTP.Storage;
using Xunit;
using static Valmebex.Communications.FTP.Tests.FtpServerFixture;

namespace Valmebex.Communications.FTP.Tests
{
    /// <summary>
    /// One test a job of the library, run as a host runs it against a real FTP server.
    /// </summary>
    [Collection("FTP server")]
    public class JobTests
    {
        /// <summary>
        /// The tests expect this name to be filed by its underscore-separated parts into folders
        /// under T/123/logdata, and its parenthesised pairs to become the lines of
        /// T/123/Details.txt.
        /// </summary>
        private const string FileName = "T_123_logdata_2026_12_10(SN='Site A',LO='Room 4').TXT";

        private readonly FtpServerFixture m_Server;

        public JobTests(FtpServerFixture a_Server)
        {
            m_Server = a_Server;
            m_Server.Clear();
        }

        /// <summary>
        /// A host: a manager over the servers, started, recording what its events give.
        /// </summary>
        private class Host : IDisposable
        {
            public FtpManager Manager { get; private set; }
            /// <summary>
            /// Each entry holds the file's path, its details joined by commas and its data read as
            /// ASCII. The lists are filled from the manager's threads, hence the locks.
            /// </summary>
            public List<string[]> Files = new List<string[]>();
            public List<FtpMessage> Errors = new List<FtpMessage>();
            public FtpLog Log = new FtpLog();

            public Host(params ConnectionSettings[] a_Servers)
            {
                Manager = new FtpManager(TimeSpan.FromMinutes(10), a_Servers.ToList());
                Manager.NewFileReceived += (s, file) => { lock (Files) Files.Add(new[] { file.FullPath, string.Join(",", file.Details), Encoding.ASCII.GetString(file.GetData()) }); };
                // Status messages, such as upload success and shutdown, also come through this
                // event, so tests search Errors for them.
                Manager.ErrorOccurred += (s, error) => { lock (Errors) Errors.Add(error); };
                Manager.MessageLog += (session, settings, state, dt, message) => Log.Add(settings, session, state, dt, message);
                Manager.StartAll();
            }

            public bool HasError(Func<FtpMessage, bool> a_Match)
            {
                lock (Errors)
                    return Errors.Any(a_Match);
            }

            public void Dispose()
            {
                Manager.Shutdown();
            }
        }

        private void WaitForFile(string a_strPath, string a_strContents)
        {
            // Polls until the file exists with exactly these contents, so a partly written file
            // just fails that round.
            WaitFor(() => File.Exists(m_Server.ServerPath(a_strPath)) && File.ReadAllText(m_Server.ServerPath(a_strPath)) == a_strContents, a_strPath + " holds " + a_strContents);
        }

        [Fact]
        public void AutomaticDownloadDeliversAndFilesEachOutboxFile()
        {
            m_Server.Put("global_outbox/" + FileName, "1,20.5\r\n");
            m_Server.Put("global_outbox/T_123_logdata_2026_12_11.TXT", "2,21.0\r\n");
            using (Host host = new Host(m_Server.Settings()))
            {
                // This second handler throws. The test expects both files still to be recorded by
                // the first handler and the IOException to be reported through ErrorOccurred.
                host.Manager.NewFileReceived += (s, f) => { throw new IOException("the host failed"); };
                WaitForFile("T/123/logdata/2026/12/10.TXT", "1,20.5\r\n");
                WaitForFile("T/123/logdata/2026/12/11.TXT", "2,21.0\r\n");
                WaitForFile("T/123/Details.txt", "SN='Site A'\r\nLO='Room 4'\r\n");
                // Each delivered file is expected to be removed from the outbox.
                Assert.Empty(Directory.GetFiles(m_Server.ServerPath("global_outbox")));
                string[] file = host.Files.Single(f => f[0] == "global_outbox/" + FileName);
                Assert.Equal(new[] { "global_outbox/" + FileName, "SN='Site A',LO='Room 4'", "1,20.5\r\n" }, file);
                WaitFor(() => host.HasError(e => e.Exception is IOException), "the failed handling is reported");
                Assert.Equal(2, host.Files.Count);
            }
        }

        [Fact]
        public void ParentCopiesIntoChildOutboxesAndChildDownloadsAndDeletes()
        {
            ConnectionSettings parent = m_Server.Settings();
            // With two children, the parent is expected to copy each outbox file into
            // global_outbox1 and global_outbox2.
            parent.NumberOfChildren = 2;
            m_Server.Put("global_outbox/" + FileName, "1,20.5");
            using (Host host = new Host(parent))
            {
                WaitForFile("global_outbox1/" + FileName, "1,20.5");
                WaitForFile("global_outbox2/" + FileName, "1,20.5");
            }

            ConnectionSettings child = m_Server.Settings();
            child.IsParent = false;
            // Child 1 is expected to read only global_outbox1, deliver the file and delete it
            // there, leaving global_outbox2 alone.
            child.ChildID = 1;
            using (Host host = new Host(child))
            {
                WaitFor(() => host.Files.Count == 1 && !File.Exists(m_Server.ServerPath("global_outbox1/" + FileName)), "the child gets the file and deletes it");
                Assert.Equal(new[] { "global_outbox1/" + FileName, "SN='Site A',LO='Room 4'", "1,20.5" }, host.Files[0]);
                Assert.True(File.Exists(m_Server.ServerPath("global_outbox2/" + FileName)));
            }
        }

        [Fact]
        public void ManualDownloadFetchesFilesInRangeWithDetailsAndCancels()
        {
            m_Server.Put("T/123/logdata/2026/12/10.TXT", "in range");
            m_Server.Put("T/123/logdata/2026/11/30.TXT", "too early");
            // The alarm files are stamped with write times on either side of the requested range,
            // and the test expects only the one inside it to be fetched. Logdata files are
            // expected to be chosen by the date in their path.
            File.SetLastWriteTimeUtc(m_Server.Put("T/123/ALARM/A1.TXT", "alarm"), new DateTime(2026, 12, 5));
            File.SetLastWriteTimeUtc(m_Server.Put("T/123/ALMCLR/C1.TXT", "old clear"), new DateTime(2026, 10, 5));
            m_Server.Put("T/123/Details.txt", "SN='Site A'\r\n");
            // A host with no servers, so only the manual download runs.
            using (Host host = new Host())
            {
                int count = -1;
                List<string> manual = new List<string>();
                // FilesToDownload is expected to report the count before any file arrives, which
                // the second run uses to cancel.
                host.Manager.FilesToDownload += (s, n) => count = n;
                host.Manager.ManualDownloadFileReceived += (s, file) => manual.Add(file.FullPath);
                FtpDownload download = host.Manager.FtpDownload;

                Assert.True(download.ConnectForManualDownload(m_Server.Settings()));
                download.ManualDownload("T", new List<string> { "123" }, new DateTime(2026, 12, 1), new DateTime(2026, 12, 31));
                WaitFor(() => manual.Count == 2 && host.Files.Count == 2, "both files in range arrive");
                Assert.Equal(2, count);
                // Manual downloads give rooted paths and the Details.txt lines of the logger
                // folder, unlike the relative outbox paths of automatic ones.
                Assert.Equal(new[] { "/T/123/ALARM/A1.TXT", "SN='Site A'", "alarm" }, host.Files.Single(f => f[0].Contains("ALARM")));
                Assert.Equal(new[] { "/T/123/logdata/2026/12/10.TXT", "SN='Site A'", "in range" }, host.Files.Single(f => f[0].Contains("logdata")));

                Assert.True(download.ConnectForManualDownload(m_Server.Settings()));
                // Cancelling as soon as the count is known should end the connection with no
                // further files, so the count stays at 2.
                host.Manager.FilesToDownload += (s, n) => download.CancelManualDownload();
                download.ManualDownload("T", new List<string> { "123" }, new DateTime(2026, 12, 1), new DateTime(2026, 12, 31));
                WaitFor(() => !download.IsManualConnected, "the cancelled download ends");
                Assert.Equal(2, host.Files.Count);
            }
        }

        [Fact]
        public void BrowsingListsFoldersAndReportsAFailedLogin()
        {
            m_Server.Put("T/123/Details.txt", "SN='Site A'\r\n");
            m_Server.Put("T/123/logdata/2026/12/10.TXT", "1");
            // The manager is never started here; browsing through FtpDownload does not need it.
            FtpDownload download = new FtpManager(TimeSpan.FromMinutes(10), new List<ConnectionSettings>()).FtpDownload;

            Assert.True(download.ConnectForManualDownload(m_Server.Settings()));
            Assert.True(download.IsManualConnected);
            List<ZallaTixStorage> entries = download.ListDownloadDirectory("/T/123");
            // Details.txt holds 11 characters plus CR LF, which gives size 13; directory sizes are
            // left out of the comparison.
            Assert.Equal(new[] { "Details.txt:False:13", "logdata:True" }, entries.Select(e => e.IsDirectory ? e.Name + ":True" : e.Name + ":False:" + e.Size).OrderBy(e => e));

            // A wrong password is expected to fail the switch and leave no manual connection. The
            // kept exception's message starts with the server's 530 reply, because
            // FtpClient.Execute throws with the reply text.
            Assert.False(download.ChangeManualDownloadServer(m_Server.Settings("wrong")));
            Assert.False(download.IsManualConnected);
            Assert.StartsWith("530", download.GetLastException().Message);

            Assert.True(download.ChangeManualDownloadServer(m_Server.Settings()));
            download.CloseManualDownload();
            Assert.False(download.IsManualConnected);
        }

        [Fact]
        public void UploadStoresCommandFilesInTheLoggersInbox()
        {
            using (Host host = new Host())
            {
                List<FTPMessage> messages = new List<FTPMessage> { new FTPMessage("123", "SET INTERVAL 10") };
                Assert.True(host.Manager.Upload(m_Server.Settings(), messages, "T"));
                // The test expects a T/123/Inbox folder holding one file named CMD, then fourteen
                // digits, then .TXT, with the message content as its text.
                string command = Directory.GetFiles(m_Server.ServerPath("T/123/Inbox")).Single();
                Assert.Matches(@"CMD\d{14}\.TXT$", command);
                Assert.Equal("SET INTERVAL 10", File.ReadAllText(command));
                // Success is reported through ErrorOccurred, with a message beginning "Upload
                // Successful(".
                WaitFor(() => host.HasError(e => e.Message.StartsWith("Upload Successful(")), "the upload is reported");

                // A refused login returns false and is reported as an Error carrying the
                // exception; a message with null content also returns false.
                Assert.False(host.Manager.Upload(m_Server.Settings("wrong"), messages, "T"));
                WaitFor(() => host.HasError(e => e.ErrorType == FtpMessage.FtpErrorType.Error && e.Exception != null), "the refused login is reported");
                Assert.False(host.Manager.Upload(m_Server.Settings(), new List<FTPMessage> { new FTPMessage("123", null) }, "T"));
            }
        }

        [Fact]
        public void SettingsComeBackFromConfigFileAndRestartAppliesThem()
        {
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.xml");
            // Config.xml in the base directory is the file ConfigFile reads and writes. Deleting
            // it before and after the block means the saved settings come from this test alone.
            File.Delete(config);
            try
            {
                FtpSettings settings = new FtpSettings(TimeSpan.FromMinutes(7), true);
                ConnectionSettings child = m_Server.Settings();
                child.IsParent = false;
                child.ChildID = 2;
                settings.ClientSettings.Add(child);
                settings.ClientSettings.Add(new ConnectionSettings("ftp://127.0.0.1:2121/", new Uri("http://127.0.0.1:3128/"), new NetworkCredential("user2", "pass2"))
                    { UseHttp = true, UseActiveMode = true, ActiveModePort = 50000, NumberOfChildren = 1 });

                Assert.True(settings.Save());
                // A fresh FtpSettings is expected to load what Save wrote, and the file is
                // expected to hold neither password in plain text.
                Assert.Equal(settings, new FtpSettings());
                string xml = File.ReadAllText(config);
                Assert.DoesNotContain(FtpServerFixture.Password, xml);
                Assert.DoesNotContain("pass2", xml);

                FtpSettings clone = settings.Clone();
                Assert.Equal(settings, clone);
                // Changing the clone must leave the original unequal to it, so Clone is expected
                // to copy each ConnectionSettings rather than share it.
                clone.ClientSettings[1].ActiveModePort = 50001;
                Assert.NotEqual(settings, clone);
                child.MoveAfterDownload = false;
                // Copy is expected to bring MoveAfterDownload over from child.
                clone.ClientSettings[0].Copy(child);
                Assert.False(clone.ClientSettings[0].MoveAfterDownload);
            }
            finally
            {
                File.Delete(config);
            }

            m_Server.Put("global_outbox/" + FileName, "1");
            using (Host host = new Host())
            {
                FtpSettings live = new FtpSettings(TimeSpan.FromMinutes(10), true);
                live.ClientSettings.Add(m_Server.Settings());
                host.Manager.Restart(live);
                WaitFor(() => host.Files.Count == 1, "the running manager polls the new server");
                // A reply beginning 221 answers QUIT, so it marks the end of the check's session
                // in the log.
                WaitFor(() => host.Log.GetItems(new LogKey(live.ClientSettings[0], ZallaTix.MessageLogSession.DownloadAuto)).Any(item => item.Message.StartsWith("221")), "the check ends");

                // Disabled settings are expected to shut the manager down and report it;
                // restarting with enabled settings makes it deliver again.
                host.Manager.Restart(new FtpSettings(TimeSpan.FromMinutes(10), false));
                WaitFor(() => host.HasError(e => e.Message == "System shutting down"), "disabled settings shut the manager down");
                m_Server.Put("global_outbox/" + FileName, "2");
                host.Manager.Restart(live);
                WaitFor(() => host.Files.Count == 2, "enabled again, the manager delivers files again");
            }
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void AutomaticDownloadWorksThroughHttpProxyAndInActiveMode(bool a_blnUseHttp, bool a_blnActive)
        {
            int proxyPort = FreePort();
            string conf = Path.GetTempFileName();
            // The proxy configuration listens on, and allows, only loopback at a free port.
            File.WriteAllText(conf, string.Format("Port {0}\nListen 127.0.0.1\nAllow 127.0.0.1\n", proxyPort));
            StringBuilder proxyLog = new StringBuilder();
            // The -d option keeps tinyproxy in the foreground, so the process can be killed and
            // its output captured in proxyLog.
            Process proxy = a_blnUseHttp ? StartPeer("tinyproxy", "-d -c " + conf, proxyPort, proxyLog) : null;
            try
            {
                ConnectionSettings settings = new ConnectionSettings(m_Server.Address, new Uri("http://127.0.0.1:" + proxyPort), new NetworkCredential(User, Password))
                    { UseHttp = a_blnUseHttp, UseActiveMode = a_blnActive, ActiveModePort = FreePort() };
                m_Server.Put("global_outbox/" + FileName, "1,20.5");
                using (Host host = new Host(settings))
                {
                    WaitForFile("T/123/logdata/2026/12/10.TXT", "1,20.5");
                    Assert.Equal("1,20.5", host.Files.Single()[2]);
                    // The evidence of the mode used is a PORT command in the session log for
                    // active mode, or the proxy's CONNECT to the server's port for the proxied
                    // run.
                    if (a_blnActive)
                        Assert.Contains(host.Log.GetItems(new LogKey(settings, ZallaTix.MessageLogSession.DownloadAuto)), item => item.Message.StartsWith("PORT "));
                    else
                        lock (proxyLog)
                            Assert.Contains("CONNECT 127.0.0.1:" + m_Server.Port, proxyLog.ToString());
                }
            }
            finally
            {
                if (proxy != null)
                    proxy.Kill();
                File.Delete(conf);
            }
        }

        [Fact]
        public void SessionLogCarriesTheDialoguePerServerAndSession()
        {
            int created = 0, added = 0;
            ConnectionSettings settings = m_Server.Settings();
            m_Server.Put("global_outbox/" + FileName, "1");
            using (Host host = new Host(settings))
            {
                host.Log.NewLogCreated += (s, key, item) => Interlocked.Increment(ref created);
                host.Log.NewLogItemAdded += (s, key, item) => Interlocked.Increment(ref added);
                host.Log.NewLogItemAdded += (s, key, item) => Interlocked.Increment(ref added);
                WaitFor(() => host.Files.Count == 1, "the file arrives");
                // One server with one session should create exactly one log.
                WaitFor(() => created == 1 && added > 5, "the log raises its events");

                LogKey auto = new LogKey(settings, ZallaTix.MessageLogSession.DownloadAuto);
                Assert.Equal(new[] { auto }, host.Log.GetKeys());
                List<FtpLogItem> items = host.Log.GetItems(auto);
                Assert.Contains(items, item => item.State == FtpClient.MessageState.Command && item.Message == "USER " + User);
                Assert.Contains(items, item => item.State == FtpClient.MessageState.Reply && item.Message.StartsWith("230"));
                Assert.Contains(items, item => item.State == FtpClient.MessageState.Command && item.Message == "RETR global_outbox/" + FileName);
                // FtpClient logs the password command as PASS ****, so the password never reaches
                // the log.
                Assert.DoesNotContain(items, item => item.Message.Contains(Password));
                // ToString is expected to hold exactly one line break.
                Assert.Equal(1, items[0].ToString().Count(c => c == '\n'));

                for (int i = 0; i < 600; i++)
                    host.Log.Add(settings, ZallaTix.MessageLogSession.ManageAuto, FtpClient.MessageState.Reply, DateTime.Now, "200 " + i);
                // After 600 additions only 500 items remain for the key, so each log is expected
                // to keep at most 500.
                Assert.Equal(500, host.Log.GetItems(new LogKey(settings, ZallaTix.MessageLogSession.ManageAuto)).Count);
            }
        }

        [Fact]
        public void UnreachableAndRefusedServersReportFailureAndShutdownEndsTheThreads()
        {
            // One server refuses the login; the other is a free port with nothing listening, so
            // connecting to it fails with a SocketException.
            ConnectionSettings refused = m_Server.Settings("wrong");
            Host host = new Host(refused, new ConnectionSettings("127.0.0.1:" + FreePort(), new Uri("http://localhost"), new NetworkCredential(User, Password)));
            WaitFor(() => host.HasError(e => e.FtpClientInfo == refused && e.Message.StartsWith("Failed to connect") && e.Exception != null)
                && host.HasError(e => e.FtpClientInfo != refused && e.Message.StartsWith("Failed to connect") && e.Exception is System.Net.Sockets.SocketException), "both failures are reported");
            Assert.Contains(host.Log.GetItems(new LogKey(refused, ZallaTix.MessageLogSession.DownloadAuto)), item => item.State == FtpClient.MessageState.Error);

            host.Dispose();
            WaitFor(() => host.HasError(e => e.Message == "System shutting down"), "the shutdown is reported");
            // The manager's thread fields are private, so reflection fetches them; Join returns
            // false if a thread is still running after five seconds.
            foreach (string thread in new[] { "m_ErrorThread", "m_AutoFileReceived", "m_ManualFileReceived" })
                Assert.True(((Thread)typeof(FtpManager).GetField(thread, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Manager)).Join(5000), thread + " ends");
        }

        [Fact]
        public void ForceNewDataCheckFetchesANewFileAtOnce()
        {
            // With an empty list, FindServer returns new settings. Given a list, the test expects
            // the very instance matching the URI and credentials back, not another entry for the
            // same server.
            ConnectionSettings settings = FtpManager.FindServer(new Uri("ftp://" + m_Server.Address + "/"), new NetworkCredential(User, Password), new List<ConnectionSettings>());
            Assert.Same(settings, FtpManager.FindServer(new Uri(settings.ServerName), new NetworkCredential(User, Password), new List<ConnectionSettings> { m_Server.Settings(), settings }));
            using (Host host = new Host(settings))
            {
                // Waiting for global_outbox shows that the first check has run before the file is
                // put there.
                WaitFor(() => Directory.Exists(m_Server.ServerPath("global_outbox")), "the first check makes global_outbox");
                m_Server.Put("global_outbox/" + FileName, "1");
                bool running = true;
                // Retries until a forced check is accepted while running reports false.
                WaitFor(() => host.Manager.ForceNewDataCheck(settings, out running) && !running, "a check is started");
                WaitFor(() => host.Files.Count == 1, "the new file arrives");
            }
        }

        [Fact]
        public void ParseReadsUnixListLinesAndSkipsOthers()
        {
            FtpStorage folder = new FtpStorage(null);
            Assert.True(folder.Parse("drwxr-xr-x   2 owner    group        4096 Dec 10 19:54 logdata", "/T/123"));
            Assert.True(folder.IsDirectory);
            Assert.Equal("/T/123/logdata", folder.FullPath);
            // Clock-time entries take their month, day, hour and minute from the line.
            Assert.Equal(new[] { 12, 10, 19, 54 }, new[] { folder.Modified.Month, folder.Modified.Day, folder.Modified.Hour, folder.Modified.Minute });
            // The year is assumed, and the result is at most one day ahead of now.
            Assert.True(folder.Modified <= DateTime.Now.AddDays(1));

            FtpStorage file = new FtpStorage(null);
            // A year entry has no clock time, so Modified is midnight of that day.
            Assert.True(file.Parse("-rw-r--r--   1 owner    group          13 Mar 03  2025 " + FileName, "global_outbox"));
            Assert.False(file.IsDirectory);
            Assert.Equal(13, file.Size);
            Assert.Equal(new DateTime(2025, 3, 3), file.Modified);
            Assert.Equal("global_outbox/" + FileName, file.FullPath);

            // A total line and the dot entries must be rejected.
            foreach (string line in new[] { "total 12", "drwxr-xr-x 2 o g 4096 Dec 10 19:54 .", "drwxr-xr-x 2 o g 4096 Dec 10 19:54 .." })
                Assert.False(new FtpStorage(null).Parse(line, "/"), line);
        }
    }
}
