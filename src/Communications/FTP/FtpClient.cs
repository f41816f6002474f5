using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Valmebex.Communications.FTP.Storage;

namespace Valmebex.Communications.FTP
{
    /// <summary>
    /// An FTP client over sockets. Every operation returns false and keeps its exception for
    /// GetLastException. A client may be used from several threads: each operation holds the
    /// lock for its whole exchange and names its path in full.
    /// </summary>
    public class FtpClient
    {
        #region Delegates

        public enum MessageState
        {
            Command,
            Reply,
            Error
        }

        public delegate void MessageLogHandler(FtpClientSettings settings, MessageState state, DateTime dt, string message);

        /// <summary>
        /// Raised for each command sent, each reply received and each error.
        /// </summary>
        public event MessageLogHandler MessageLog;

        #endregion

        #region Variables

        private static Encoding s_Encoding = new UTF8Encoding(false);

        private object m_Lock = new object();
        private TcpClient m_Control;
        private StreamReader m_Reader;
        private int m_nTimeout;
        private Exception m_LastException;

        #endregion

        public FtpClient(FtpClientSettings a_Settings)
        {
            Settings = a_Settings;
        }

        #region Properties

        public FtpClientSettings Settings { get; private set; }

        public bool IsConnected { get { return m_Control != null; } }

        /// <summary>
        /// The directory the server put the login in.
        /// </summary>
        public string WorkingDirectory { get; private set; }

        #endregion

        #region Connection

        public bool Connect()
        {
            return Connect(0);
        }

        /// <summary>
        /// Connects and logs in, unless already connected.
        /// </summary>
        /// <param name="a_nTimeout">milliseconds a reply may take; 0 waits without limit</param>
        public bool Connect(int a_nTimeout)
        {
            return Run(delegate
            {
                if (IsConnected)
                    return true;
                try
                {
                    Uri server = new Uri(Settings.ServerName.Contains("://") ? Settings.ServerName : "ftp://" + Settings.ServerName);
                    m_nTimeout = a_nTimeout;
                    m_Control = OpenConnection(server.Host, server.Port);
                    m_Reader = new StreamReader(m_Control.GetStream(), s_Encoding);
                    Execute(null, "2");
                    if (Execute("USER " + Settings.Credentials.UserName, "23")[0] == '3')
                        Execute("PASS " + Settings.Credentials.Password, "2");
                    WorkingDirectory = Regex.Match(Execute("PWD", "2"), "\"(.*)\"").Groups[1].Value.Replace("\"\"", "\"");
                    Execute("TYPE I", "2");
                    return true;
                }
                catch
                {
                    Drop();
                    throw;
                }
            });
        }

        public void Close()
        {
            lock (m_Lock)
            {
                if (!IsConnected)
                    return;
                try { Execute("QUIT", "2"); }
                catch { }
                Drop();
            }
        }

        public Exception GetLastException()
        {
            return m_LastException;
        }

        /// <summary>
        /// Opens a connection, control or data, to the host.
        /// </summary>
        protected virtual TcpClient OpenConnection(string a_strHost, int a_nPort)
        {
            TcpClient client = new TcpClient();
            client.ReceiveTimeout = client.SendTimeout = m_nTimeout;
            client.Connect(a_strHost, a_nPort);
            return client;
        }

        #endregion

        #region Operations

        public bool MakeDirectory(string a_strPath)
        {
            return Run(() => Execute("MKD " + a_strPath, "2") != null);
        }

        /// <summary>
        /// Makes each level of the path in turn; true when the last one is made.
        /// </summary>
        public bool MakeDirectories(string a_strPath)
        {
            lock (m_Lock)
            {
                string[] folders = a_strPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                bool made = false;
                for (int i = 1; i <= folders.Length; i++)
                    made = MakeDirectory((a_strPath.StartsWith("/") ? "/" : "") + string.Join("/", folders, 0, i));
                return made;
            }
        }

        public bool Rename(string a_strFrom, string a_strTo)
        {
            return Run(() => Execute("RNFR " + a_strFrom, "3") != null && Execute("RNTO " + a_strTo, "2") != null);
        }

        public bool Delete(string a_strPath)
        {
            return Run(() => Execute("DELE " + a_strPath, "2") != null);
        }

        /// <summary>
        /// Stores the text in code page 1252.
        /// </summary>
        public bool Store(string a_strPath, string a_strContents)
        {
            return Store(a_strPath, new MemoryStream(Encoding.GetEncoding(1252).GetBytes(a_strContents)));
        }

        public bool Store(string a_strPath, Stream a_Source)
        {
            return Run(() => Transfer("STOR " + a_strPath, a_Source, null));
        }

        /// <summary>
        /// Retrieves the file into its Cache, made a MemoryStream when it has none.
        /// </summary>
        public bool Retrieve(FtpStorage a_Storage)
        {
            return Run(delegate
            {
                if (a_Storage.Cache == null)
                    a_Storage.Cache = new MemoryStream();
                Transfer("RETR " + a_Storage.FullPath, null, a_Storage.Cache);
                a_Storage.Cache.Flush();
                return true;
            });
        }

        /// <param name="a_lSize">the size expected (not needed by the transfer)</param>
        public bool Retrieve(string a_strPath, string a_strName, Stream a_Target, long a_lSize)
        {
            return Run(() => Transfer("RETR " + PathCombine(a_strPath, a_strName), null, a_Target));
        }

        /// <summary>
        /// Lists the working directory.
        /// </summary>
        public bool ListDirectory(out List<FtpStorage> a_Items)
        {
            return ListDirectory(WorkingDirectory, out a_Items);
        }

        /// <summary>
        /// Lists a directory into entries of type T, each made with this client's settings.
        /// </summary>
        public bool ListDirectory<T>(string a_strPath, out List<T> a_Items) where T : FtpStorage
        {
            List<T> items = new List<T>();
            bool listed = Run(delegate
            {
                MemoryStream listing = new MemoryStream();
                Transfer("LIST " + a_strPath, null, listing);
                foreach (string line in s_Encoding.GetString(listing.ToArray()).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    T item = (T)Activator.CreateInstance(typeof(T), Settings);
                    if (item.Parse(line, a_strPath))
                        items.Add(item);
                }
                return true;
            });
            a_Items = items;
            return listed;
        }

        /// <summary>
        /// True when the entry, file or folder, exists: lists its parent and looks for the name.
        /// </summary>
        public bool CheckDirectoryExists(string a_strPath)
        {
            string path = a_strPath.TrimEnd('/');
            int slash = path.LastIndexOf('/');
            string parent = slash < 0 ? WorkingDirectory : slash == 0 ? "/" : path.Substring(0, slash);
            List<FtpStorage> items;
            return ListDirectory(parent, out items) && items.Exists(item => item.Name == path.Substring(slash + 1));
        }

        #endregion

        #region Paths

        /// <summary>
        /// Gives /a/b/c.
        /// </summary>
        public static string FormatPath(params string[] a_strFolders)
        {
            return "/" + string.Join("/", a_strFolders.Select(folder => folder.Trim('/')));
        }

        public static string FormatFilePath(string a_strName, params string[] a_strFolders)
        {
            return FormatPath(a_strFolders) + "/" + a_strName;
        }

        public static string PathCombine(string a_strPath, string a_strName)
        {
            if (string.IsNullOrEmpty(a_strPath))
                return a_strName;
            if (string.IsNullOrEmpty(a_strName))
                return a_strPath;
            return a_strPath.TrimEnd('/') + "/" + a_strName.TrimStart('/');
        }

        #endregion

        #region Protocol

        /// <summary>
        /// Runs an operation under the lock; keeps its exception and drops a broken connection.
        /// </summary>
        private bool Run(Func<bool> a_Operation)
        {
            lock (m_Lock)
            {
                try
                {
                    return a_Operation();
                }
                catch (Exception ex)
                {
                    m_LastException = ex;
                    Log(MessageState.Error, ex.Message);
                    if (ex is IOException || ex is SocketException)
                        Drop();
                    return false;
                }
            }
        }

        /// <summary>
        /// Sends the command (none when null) and reads the reply, whose first digit must be one of a_strExpected.
        /// </summary>
        private string Execute(string a_strCommand, string a_strExpected)
        {
            if (a_strCommand != null)
            {
                Log(MessageState.Command, a_strCommand.StartsWith("PASS ") ? "PASS ****" : a_strCommand);
                byte[] bytes = s_Encoding.GetBytes(a_strCommand + "\r\n");
                m_Control.GetStream().Write(bytes, 0, bytes.Length);
            }

            string line = ReadLine(), reply = line;
            if (line.Length > 3 && line[3] == '-')
            {
                do
                {
                    line = ReadLine();
                    reply += "\r\n" + line;
                }
                while (!(line.Length > 3 && line.StartsWith(reply.Substring(0, 3)) && line[3] == ' '));
            }

            Log(MessageState.Reply, reply);
            if (reply.Length == 0 || a_strExpected.IndexOf(reply[0]) < 0)
                throw new WebException(reply);
            return reply;
        }

        private string ReadLine()
        {
            string line = m_Reader.ReadLine();
            if (line == null)
                throw new IOException("The server closed the connection.");
            return line;
        }

        /// <summary>
        /// Runs a transfer command over a data connection: copies a_Source into it, or it into a_Target.
        /// </summary>
        private bool Transfer(string a_strCommand, Stream a_Source, Stream a_Target)
        {
            using (TcpClient data = OpenData(a_strCommand))
            {
                if (a_Source != null)
                    a_Source.CopyTo(data.GetStream());
                else
                    data.GetStream().CopyTo(a_Target);
            }
            Execute(null, "2");
            return true;
        }

        /// <summary>
        /// Opens the data connection, passive or active, for the command.
        /// </summary>
        private TcpClient OpenData(string a_strCommand)
        {
            TcpListener listener = null;
            TcpClient data = null;
            try
            {
                if (Settings.UseActiveMode)
                {
                    IPAddress local = ((IPEndPoint)m_Control.Client.LocalEndPoint).Address;
                    listener = new TcpListener(local, Settings.ActiveModePort);
                    listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    listener.Start();
                    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    Execute(string.Format("PORT {0},{1},{2}", local.ToString().Replace('.', ','), port / 256, port % 256), "2");
                }
                else
                {
                    Match pasv = Regex.Match(Execute("PASV", "2"), @"(\d+),(\d+),(\d+),(\d+),(\d+),(\d+)");
                    int[] numbers = Enumerable.Range(1, 6).Select(i => int.Parse(pasv.Groups[i].Value)).ToArray();
                    data = OpenConnection(string.Join(".", numbers.Take(4)), numbers[4] * 256 + numbers[5]);
                }

                Execute(a_strCommand, "1");
                if (listener != null)
                {
                    data = listener.AcceptTcpClient();
                    data.ReceiveTimeout = data.SendTimeout = m_nTimeout;
                }
                return data;
            }
            catch
            {
                if (data != null)
                    data.Close();
                throw;
            }
            finally
            {
                if (listener != null)
                    listener.Stop();
            }
        }

        private void Drop()
        {
            if (m_Control != null)
                m_Control.Close();
            m_Control = null;
            m_Reader = null;
        }

        private void Log(MessageState a_State, string a_strMessage)
        {
            if (MessageLog != null)
                MessageLog(Settings, a_State, DateTime.Now, a_strMessage);
        }

        #endregion
    }
}
