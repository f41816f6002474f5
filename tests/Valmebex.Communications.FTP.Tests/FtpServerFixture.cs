/*
 * Runs a pyftpdlib server process on a free loopback port over a new temporary folder, shared by
 * every test class in the "FTP server" collection. Tests place and inspect server files directly
 * on disk through Put and ServerPath, while the code under test reaches the same files over FTP
 * with the fixed login. The static helpers also start other programs and poll for outcomes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Valmebex.Communications.FTP.Tests
{
    /// <summary>
    /// Starts a real FTP server (Debian's pyftpdlib) on a free loopback port over a temporary folder.
    /// </summary>
    public class FtpServerFixture : IDisposable
    {
        public const string User = "logger";
        public const string Password = "secret";

        private Process m_Server;

        public string Root { get; private set; }
        public int Port { get; private set; }
        public string Address { get { return "127.0.0.1:" + Port; } }

        public FtpServerFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Root);
            Port = FreePort();
            // The -w option grants the login write access. StartPeer returns only after the port
            // accepts a connection, so the constructor blocks until the server is up.
            m_Server = StartPeer("/usr/bin/python3", string.Format("-m pyftpdlib -p {0} -w -d {1} -u {2} -P {3}", Port, Root, User, Password), Port);
        }

        /// <summary>
        /// Passing any other password yields settings whose login the server refuses.
        /// </summary>
        public ConnectionSettings Settings(string a_strPassword = Password)
        {
            return new ConnectionSettings(Address, new Uri("http://localhost"), new NetworkCredential(User, a_strPassword));
        }

        /// <summary>
        /// Empties the server's folder.
        /// </summary>
        public void Clear()
        {
            // Root itself stays. JobTests calls this from its constructor, so each test starts
            // with an empty server folder.
            foreach (string folder in Directory.GetDirectories(Root))
                Directory.Delete(folder, true);
            foreach (string file in Directory.GetFiles(Root))
                File.Delete(file);
        }

        /// <summary>
        /// Writes a file into the server's folder, making its folders.
        /// </summary>
        public string Put(string a_strPath, string a_strContents)
        {
            string path = Path.Combine(Root, a_strPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, a_strContents);
            return path;
        }

        public string ServerPath(string a_strPath)
        {
            return Path.Combine(Root, a_strPath);
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read and then released for the
            // caller to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts a peer program and waits until its port answers.
        /// </summary>
        public static Process StartPeer(string a_strProgram, string a_strArguments, int a_nPort, StringBuilder a_Output = null)
        {
            a_Output = a_Output ?? new StringBuilder();
            ProcessStartInfo info = new ProcessStartInfo(a_strProgram, a_strArguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            Process process = Process.Start(info);
            // The handlers run on other threads, so appends lock the builder, and callers lock it
            // too when reading.
            process.OutputDataReceived += (s, e) => { lock (a_Output) a_Output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (a_Output) a_Output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            WaitFor(() =>
            {
                // A successful connect means the program is listening.
                try { using (new TcpClient("127.0.0.1", a_nPort)) return true; }
                catch (SocketException) { return false; }
            }, a_strProgram + " answers on port " + a_nPort);
            return process;
        }

        /// <summary>
        /// Polls for an outcome for some seconds.
        /// </summary>
        public static void WaitFor(Func<bool> a_Condition, string a_strWhat, int a_nSeconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(a_nSeconds);
            while (!a_Condition())
            {
                // Fails the test once the deadline has passed with the condition still false;
                // otherwise it polls every 50 ms.
                Assert.True(DateTime.Now < end, "timed out waiting until " + a_strWhat);
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // Failures are ignored so that disposal still tries to remove the folder.
            try { m_Server.Kill(); } catch { }
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>
    /// xUnit creates one fixture for all classes marked with this collection and disposes it after
    /// them.
    /// </summary>
    [CollectionDefinition("FTP server")]
    public class FtpServerCollection : ICollectionFixture<FtpServerFixture>
    {
    }
}
