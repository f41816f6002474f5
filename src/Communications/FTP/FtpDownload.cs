/*
 * Downloads logger files from FTP servers in two ways. In automatic mode, each enabled connection
 * gets an FtpTimer whose Timer calls CheckFtp. CheckFtp empties that connection's outbox into a
 * temp cache, raises NewFileReceived per file, and copies parent files into child outboxes.
 * Afterwards it moves or deletes each file once its handler calls NotifyComplete. In manual mode,
 * a single client is first set up by ConnectForManualDownload. Per serial number, a thread-pool
 * job walks the year/month/day folders and alarm folders for files in a date range. The files are
 * then fetched one by one. Errors go out through ErrorOccurred and client log lines through
 * MessageLog.
 */
using System;
using System.Collections.Generic;
using Valmebex.Communications.FTP.Http;
using System.Threading;
using Valmebex.Communications.FTP.Storage;
using System.Text.RegularExpressions;
using System.IO;
using System.Linq;

namespace Valmebex.Communications.FTP
{
    public class FtpDownload
    {
        /// <summary>
        /// Holds one FtpTimer per enabled connection. Initialise and Restart replace the whole
        /// list.
        /// </summary>
        private List<FtpTimer> m_FtpClientConnections = new List<FtpTimer>();
        private Dictionary<IAsyncResult, bool> m_CancelFlags = new Dictionary<IAsyncResult, bool>();
        /// <summary>
        /// Reset at the start of each manual run and checked before each file is fetched, so
        /// cancelling stops further fetches but not the file search.
        /// </summary>
        private bool m_boolCancelManualDownload;
        /// <summary>
        /// Created by ConnectForManualDownload. Every member that uses the manual client
        /// dereferences this field, so that method must run first.
        /// </summary>
        private FtpOverHttpClient FtpClientManual;

        #region Propterties

        /// <summary>
        /// Returns the live list itself; after Restart this property returns a new list.
        /// </summary>
        public List<FtpTimer> FtpClientSettings
        {
            get { return m_FtpClientConnections; }
        }

        #endregion Propterties

        #region Events

        public event ZallaTix.MessageLog MessageLog;

        public event EventHandler<FileRecievedEventArgs> NewFileReceived;

        public event ZallaTix.ErrorOccurredEventHandler ErrorOccurred;

        public event FilesToDownloadEventHandler FilesToDownload;

        #endregion Events

        #region Construction

        /// <summary>
        /// Matches the FindFiles signature, so FtpDownloadCallback can call FindFiles on a pool
        /// thread.
        /// </summary>
        public delegate List<ZallaTixStorage> FindFilesDelegate(FtpOverHttpClient client, string a_strLoggerType, string a_strSerialNumber, DateTime a_dtStart, DateTime a_dtEnd);

        public FtpDownload(TimeSpan a_tsCheckDelay, List<ConnectionSettings> a_lstClientSettings)
        {
            this.MoveFiles = true;
            Initialise(a_tsCheckDelay, a_lstClientSettings);
        }

        /// <summary>
        /// Disabled settings get no FtpTimer. Each Timer is created with Timeout.Infinite as both
        /// due time and period, so it stays dormant until started. The FtpTimer itself is passed as
        /// the timer state, which is what CheckFtp expects as its argument.
        /// </summary>
        private void Initialise(TimeSpan a_tsCheckDelay, List<ConnectionSettings> a_lstClientSettings)
        {
            m_FtpClientConnections = new List<FtpTimer>();
            a_lstClientSettings.ForEach(setup =>
                {
                    if (setup.IsEnabled)
                    {
                        // The timer is assigned after construction because the callback state must
                        // be this very FtpTimer instance.
                        FtpTimer ftpTimer = new FtpTimer(setup, null, a_tsCheckDelay);
                        ftpTimer.Timer = new Timer(new TimerCallback(CheckFtp), ftpTimer, Timeout.Infinite, Timeout.Infinite);
                        m_FtpClientConnections.Add(ftpTimer);
                    }
                });
        }

        #endregion Construction

        #region Instance Methods

        public bool MoveFiles { get; private set; }

        public bool IsManualConnected
        {
            get
            {
                return FtpClientManual.IsConnected;
            }
        }

        internal void Start()
        {
            m_FtpClientConnections.ForEach(ftpTimer =>
            {
                ftpTimer.Start();
            });
        }

        /// <summary>
        /// The old timers are stopped before they are disposed. The list is then rebuilt from the
        /// new settings, and polling resumes only when the new settings are enabled.
        /// </summary>
        internal void Restart(FtpSettings a_FtpSettings)
        {
            this.Stop();

            for (int i = 0; i < m_FtpClientConnections.Count; i++)
            {
                m_FtpClientConnections[i].Timer.Dispose();
                m_FtpClientConnections[i].Timer = null;
                m_FtpClientConnections[i] = null;
            }

            m_FtpClientConnections = null;

            this.Initialise(a_FtpSettings.Interval, a_FtpSettings.ClientSettings);

            if (a_FtpSettings.IsEnabled)
                this.Start();
        }

        internal void Stop()
        {
            m_FtpClientConnections.ForEach(ftpTimer =>
            {
                ftpTimer.Stop();
            });

            // Stopping is announced as a report message through ErrorOccurred.
            this.DownloadError(FtpMessage.CreateReport("All Clients Stopped!"));
        }

        /// <summary>
        /// Collects, through an already connected-or-connectable client, data files under the
        /// LOGDATA folder by descending year, month and day folders. It adds files from the ALARM,
        /// ALMCLR and ALMECO folders whose modified time lies in the range. The SelectMany chain is
        /// lazy and is enumerated inside AddRange, so listing errors are caught here too. Any
        /// exception is reported, and the files gathered before it are returned; a failed connect
        /// returns an empty list.
        /// </summary>
        public List<ZallaTixStorage> FindFiles(FtpOverHttpClient client, string a_strLoggerType, string a_strSerialNumber, DateTime a_dtStart, DateTime a_dtEnd)
        {
            List<ZallaTixStorage> lstFiles = new List<ZallaTixStorage>();

            try
            {
                if (client.Connect(0))
                {
                    string loggerDataPath = FtpOverHttpClient.FormatPath(a_strLoggerType, a_strSerialNumber, ZallaTix.LOGDATA);

                    lstFiles.AddRange(
                        this.GetDirectoryChildren(client, loggerDataPath)
                        .SelectMany(p => RecurseDirectoryYear(client, p, a_dtStart, a_dtEnd))
                        );

                    loggerDataPath = FtpOverHttpClient.FormatPath(a_strLoggerType, a_strSerialNumber, ZallaTix.ALARM);
                    lstFiles.AddRange(
                        this.GetAlarmFiles(client, loggerDataPath, a_dtStart, a_dtEnd)
                        );

                    loggerDataPath = FtpOverHttpClient.FormatPath(a_strLoggerType, a_strSerialNumber, ZallaTix.ALMCLR);
                    lstFiles.AddRange(
                        this.GetAlarmFiles(client, loggerDataPath, a_dtStart, a_dtEnd)
                        );

                    loggerDataPath = FtpOverHttpClient.FormatPath(a_strLoggerType, a_strSerialNumber, ZallaTix.ALMECO);
                    lstFiles.AddRange(
                        this.GetAlarmFiles(client, loggerDataPath, a_dtStart, a_dtEnd)
                        );
                }
            }
            catch (Exception ex)
            {
                DownloadError(FtpMessage.CreateError(Language.srFailedToDownload, ex, client.Settings));
            }

            return lstFiles;
        }

        /// <summary>
        /// Only directories with integer names inside min.Year to max.Year are entered. For a range
        /// of 2019-11-20 to 2020-02-03, folders "2019" and "2020" are walked, while "2018" or a
        /// non-numeric name yields nothing.
        /// </summary>
        private IEnumerable<ZallaTixStorage> RecurseDirectoryYear(FtpOverHttpClient client, ZallaTixStorage directory, DateTime min, DateTime max)
        {
            int result = 0;
            if (directory.IsDirectory && int.TryParse(directory.Name, out result))
            {
                if (min.Year <= result && result <= max.Year)
                    return this.GetDirectoryChildren(client, directory.FullPath)
                        .SelectMany(p => RecurseDirectoryMonth(client, p, min, max, result));
            }
            return new List<ZallaTixStorage>();
        }

        /// <summary>
        /// Compares year and month as yyyyMM integers. For year 2019 and folder "11", nCurDate is
        /// 201911, which lies inside 201911..202002 for the range above, so its files are filtered
        /// by RecurseFileDay. Folder "10" gives 201910 and is skipped.
        /// </summary>
        private IEnumerable<ZallaTixStorage> RecurseDirectoryMonth(FtpOverHttpClient client, ZallaTixStorage directory, DateTime min, DateTime max, int year)
        {
            int result = 0;

            if (directory.IsDirectory && int.TryParse(directory.Name, out result))
            {
                // The returned value is not used. For a folder number outside 1 to 12 this call
                // throws, and the exception surfaces in FindFiles' catch.
                DateTime.DaysInMonth(year, result);

                int nMinDate = int.Parse(min.ToString("yyyyMM"));
                int nMaxDate = int.Parse(max.ToString("yyyyMM"));
                int nCurDate = int.Parse(year.ToString() + result.ToString("00"));

                if (nMinDate <= nCurDate && nCurDate <= nMaxDate)
                    return this.GetDirectoryChildren(client, directory.FullPath)
                        .Where(p => RecurseFileDay(p, min, max));
            }

            return new List<ZallaTixStorage>();
        }

        /// <summary>
        /// Tests one entry rather than recursing. The date comes from the path pattern
        /// loggerType/serial/datatype/yyyy/MM/dd, optionally followed by -counter and a bracketed
        /// details part, then .extension. The parsed date is midnight, so with min at 2019-11-20
        /// 08:00, a file for 2019-11-20 is excluded; with max at 2020-02-03 00:00, a file for
        /// 2020-02-03 is included.
        /// </summary>
        private bool RecurseFileDay(ZallaTixStorage file, DateTime min, DateTime max)
        {
            Regex regex = new Regex(@"(?<loggerType>\w+)/(?<serialnumber>\d+)/(?<datatype>\w+)/(?<year>\d\d\d\d)/(?<month>\d\d)/(?<day>\d\d)(?:-(?<counter>-?\d+)(?<details>\(.+\))?)?\.(?<extension>\w+)");
            Match match = regex.Match(file.FullPath);

            if (!file.IsDirectory && match.Success)
            {
                DateTime dt = new DateTime(int.Parse(match.Groups["year"].Value), int.Parse(match.Groups["month"].Value), int.Parse(match.Groups["day"].Value));
                if (min <= dt && dt <= max)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Has effect only in the fetch phase of ManualDownloadMethod, before the next file.
        /// </summary>
        public void CancelManualDownload()
        {
            m_boolCancelManualDownload = true;
        }

        /// <summary>
        /// Returns at once; the work runs on a thread-pool thread through the delegate's
        /// BeginInvoke, with no completion callback.
        /// </summary>
        public void ManualDownload(string a_strLoggerType, List<string> a_strSerialNumbers, DateTime a_dtMin, DateTime a_dtMax)
        {
            ZallaTix.ManualDownloadDelegate downloadDelegate = new ZallaTix.ManualDownloadDelegate(ManualDownloadMethod);
            downloadDelegate.BeginInvoke(a_strLoggerType, a_strSerialNumbers, a_dtMin, a_dtMax, null, null);
        }

        /// <summary>
        /// Starts one search per serial number on the thread pool, all sharing FtpClientManual, and
        /// waits for each. It announces the total count through FilesToDownload, then fetches the
        /// files one at a time. Each file is raised through NewFileReceived, whether it succeeded
        /// or carries an Error. The manual client is closed when the run ends.
        /// </summary>
        private void ManualDownloadMethod(string a_strLoggerType, List<string> a_strSerialNumbers, DateTime a_dtMin, DateTime a_dtMax)
        {
            if (!FtpClientManual.IsConnected)
                FtpClientManual.Connect(0);

            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "Manual Download Thread!";

            m_boolCancelManualDownload = false;
            FtpDownloadCallback[] callbacks = new FtpDownloadCallback[a_strSerialNumbers.Count];
            for (int i = 0; i < a_strSerialNumbers.Count; i++)
            {
                FtpDownloadCallback cb = new FtpDownloadCallback(new ManualResetEvent(false),
                    FtpClientManual,
                    a_strLoggerType,
                    a_strSerialNumbers[i],
                    a_dtMin,
                    a_dtMax);
                cb.FindFilesDelegate = FindFiles;
                callbacks[i] = cb;
                ThreadPool.QueueUserWorkItem(cb.ThreadPoolCallback);
            }

            foreach (FtpDownloadCallback c in callbacks)
            {
                // ThreadPoolCallback sets DoneEvent in a finally block, so this wait ends even
                // when a search throws.
                c.DoneEvent.WaitOne();
            }

            List<ZallaTixStorage> lstFiles = new List<ZallaTixStorage>();

            foreach (FtpDownloadCallback c in callbacks)
            {
                lstFiles.AddRange(c.FilesToDownload);
            }

            if (FilesToDownload != null)
                FilesToDownload(this, lstFiles.Count);

            try
            {
                if (FtpClientManual.IsConnected)
                {
                    // Keyed by details file path, so data files sharing one details file fetch it
                    // from the server only once per run.
                    Dictionary<string, byte[]> cachedDetailsContents = new Dictionary<string, byte[]>();

                    foreach (ZallaTixStorage file in lstFiles)
                    {
                        if (m_boolCancelManualDownload)
                            break;

                        file.IsManualDownload = true;
                        try
                        {
                            if (FtpClientManual.Retrieve(file))
                            {
                                // A cache hit skips the server round trip; the cached bytes are
                                // added to each further file that shares that path.
                                if (cachedDetailsContents.ContainsKey(file.DetailsFullPath))
                                {
                                    byte[] contents = cachedDetailsContents[file.DetailsFullPath];
                                    file.AddDetails(contents);
                                }
                                else if (FtpClientManual.CheckDirectoryExists(file.DetailsFullPath))
                                {
                                    using (MemoryStream ms = new MemoryStream())
                                    {
                                        if (FtpClientManual.Retrieve(file.DetailsPath, file.DetailsName, ms, file.Size))
                                        {
                                            file.AddDetails(ms.ToArray());
                                            cachedDetailsContents.Add(file.DetailsFullPath, ms.ToArray());
                                        }
                                    }
                                }
                            }
                            else
                                file.Error = FtpClientManual.GetLastException();

                            DownloadedFile(file);
                        }
                        catch (Exception ex)
                        {
                            // Reconnecting lets the loop carry on with the next file after an
                            // exception; the failed file is still delivered with its error.
                            FtpClientManual.Close();
                            FtpClientManual.Connect(0);
                            file.Error = ex;
                            DownloadedFile(file);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DownloadError(FtpMessage.CreateError(Language.srFailedToDownload, ex, this.FtpClientManual.Settings));
            }
            finally
            {
                // Closes after every run; the next run reconnects at its start if needed.
                FtpClientManual.Close();
            }
        }

        public bool ConnectForManualDownload(FtpClientSettings settings)
        {
            // The `as` cast yields null for settings that are not ConnectionSettings. The log
            // handler is attached before connecting, so connection messages are forwarded too.
            FtpClientManual = new FtpOverHttpClient(settings as ConnectionSettings);
            FtpClientManual.MessageLog += new FtpClient.MessageLogHandler(FtpClientManual_MessageLog);
            return FtpClientManual.Connect(0);
        }

        public bool ChangeManualDownloadServer(FtpClientSettings settings)
        {
            CloseManualDownload();
            return ConnectForManualDownload(settings);
        }

        public List<ZallaTixStorage> ListDownloadDirectory(string directory)
        {
            List<ZallaTixStorage> directoryListResults = new List<ZallaTixStorage>();
            // The success flag of ListDirectory is not checked; the caller gets whatever list it
            // produced.
            this.FtpClientManual.ListDirectory(directory, out directoryListResults);
            return directoryListResults;
        }

        public Exception GetLastException()
        {
            return this.FtpClientManual.GetLastException();
        }

        public void CloseManualDownload()
        {
            this.FtpClientManual.Close();
            // Removing a fresh delegate instance works because .NET delegates compare equal by
            // target and method.
            this.FtpClientManual.MessageLog -= new FtpClient.MessageLogHandler(FtpClientManual_MessageLog);
        }

        private void FtpClientManual_MessageLog(FtpClientSettings settings, FtpClient.MessageState state, DateTime dt, string message)
        {
            this.FireMessageLog(ZallaTix.MessageLogSession.DownloadManual, settings, state, dt, message);
        }

        /// <summary>
        /// A listing that fails is reported, and an exception is swallowed; in both cases the list
        /// as it stands is returned, which may be empty.
        /// </summary>
        private List<ZallaTixStorage> GetDirectoryChildren(FtpOverHttpClient a_FtpClient, string a_FtpDirectory)
        {
            var directoryResults = new List<ZallaTixStorage>();

            try
            {
                if (!a_FtpClient.ListDirectory(a_FtpDirectory, out directoryResults))
                    DownloadError(FtpMessage.CreateError(Language.srFailedToConnect, a_FtpClient.GetLastException(), a_FtpClient.Settings));

            }
            catch
            {
                return directoryResults;
            }

            return directoryResults;
        }

        /// <summary>
        /// Does nothing unless MoveFiles is set. MakeDirectory is tried first and MakeDirectories
        /// is the fallback for a nested destination. The file is then renamed into place. Details
        /// lines are written beside it, each followed by CRLF, so ["a","b"] becomes "a\r\nb\r\n".
        /// On failure the error is reported and the client is closed and unhooked from logging.
        /// </summary>
        private void MoveOutBoxFile(FtpOverHttpClient client, ZallaTixStorage file)
        {
            if (this.MoveFiles)
            {
                try
                {
                    if (client.Connect(0))
                    {
                        if (!client.MakeDirectory(file.DestinationPath))
                            client.MakeDirectories(file.DestinationPath);

                        client.Rename(file.FullPath, file.DestinationFullPath);
                        if (file.HasDetails)
                        {
                            string detailsContents = "";

                            file.Details.ForEach(strdetail => detailsContents += strdetail + "\r\n");

                            client.Store(file.DetailsFullPath, detailsContents);
                        }
                    }
                }
                catch (Exception ex)
                {
                    DownloadError(FtpMessage.CreateError(Language.srFailedToMove, ex, client.Settings));
                    client.MessageLog -= new FtpClient.MessageLogHandler(client_MessageLog);
                    client.Close();
                }
            }
        }

        /// <summary>
        /// Keeps only non-directory entries with Modified inside the range, both ends inclusive. A
        /// failed listing is not reported, and an exception returns what was gathered so far.
        /// </summary>
        private List<ZallaTixStorage> GetAlarmFiles(FtpOverHttpClient client, string path, DateTime a_dtStart, DateTime a_dtEnd)
        {
            List<ZallaTixStorage> retList = new List<ZallaTixStorage>();

            var results = new List<ZallaTixStorage>();

            try
            {
                client.ListDirectory(path, out results);
                foreach (ZallaTixStorage storage in results)
                {
                    if (!storage.IsDirectory && storage.Modified >= a_dtStart && storage.Modified <= a_dtEnd)
                        retList.Add(storage);
                }
            }
            catch
            {
                return retList;
            }

            return retList;
        }

        /// <summary>
        /// Builds args only when NewFileReceived has subscribers, so args stays null without any.
        /// This gives CheckFtp nothing to wait for in that case. The wait handle starts unsignalled
        /// and is set by NotifyComplete after completedCallback runs.
        /// </summary>
        private void DownloadedFile(FtpOverHttpClient client, ZallaTixStorage file, Action<FileRecievedEventArgs> completedCallback, out FileRecievedEventArgs args)
        {
            args = null;
            if (NewFileReceived != null)
            {
                args = new FileRecievedEventArgs(completedCallback, file, new ManualResetEvent(false), true);
                args.Client = client;
                NewFileReceived(this, args);
            }
        }

        /// <summary>
        /// Manual downloads get no callback and no wait handle, and are flagged as not automatic.
        /// </summary>
        private void DownloadedFile(ZallaTixStorage file)
        {
            if (NewFileReceived != null)
            {
                FileRecievedEventArgs args = new FileRecievedEventArgs(null, file, null, false);
                NewFileReceived(this, args);
            }
        }

        private void DownloadError(FtpMessage error)
        {
            if (ErrorOccurred != null)
                ErrorOccurred(this, error);
        }

        /// <summary>
        /// The timer callback for one connection. It runs only when ftpTimer.Stop() returns true.
        /// The finally block always calls Restart, so the next check is scheduled even after an
        /// error. Order: connect, make sure the outbox exists, create child outboxes, list the
        /// outbox, then cache and fetch each file. After the loop it waits for handlers, closes the
        /// caches and deletes the temp folder.
        /// </summary>
        private void CheckFtp(object data)
        {
            if (!(data is FtpTimer))
                return;

            FtpTimer ftpTimer = (FtpTimer)data;

            if (ftpTimer.Stop())
            {
                FtpOverHttpClient client = null;
                try
                {
                    if (Thread.CurrentThread.Name == null)
                        Thread.CurrentThread.Name = "Ftp Download Check (Auto): " + ftpTimer.FtpSetup.ServerName;
                    client = new FtpOverHttpClient(ftpTimer.FtpSetup as HttpFtpClientSettings);
                    // Null when the setup is not a ConnectionSettings; GetGlobalOutBoxLocation
                    // then falls back to the global outbox.
                    ConnectionSettings settings = client.Settings as ConnectionSettings;
                    client.MessageLog += new FtpClient.MessageLogHandler(client_MessageLog);
                    if (client.Connect(0))
                    {
                        // When this returns false, the run ends without an error beyond any that
                        // GlobalOutboxExists reported.
                        if (GlobalOutboxExists(client))
                        {
                            this.CreateChildOutboxes(client);

                            List<ZallaTixStorage> outFiles = new List<ZallaTixStorage>();
                            string strOutbox = this.GetGlobalOutBoxLocation(settings);
                            if (client.ListDirectory(strOutbox, out outFiles))
                            {
                                // Each run uses a fresh randomly named temp folder, which is
                                // removed when the run ends.
                                DirectoryInfo cacheFolder = GetTempDownloadDirectory();
                                List<FileRecievedEventArgs> handlers = new List<FileRecievedEventArgs>();
                                foreach (ZallaTixStorage file in outFiles)
                                {
                                    if (file != null)
                                    {
                                        FileStream cacheStream;
                                        // A file whose path would land outside the cache folder,
                                        // or whose stream cannot be opened, is skipped.
                                        if (AssignCacheStream(file, cacheFolder, out cacheStream))
                                        {
                                            FileInfo cacheFile = new FileInfo(cacheStream.Name);

                                            // Retrieve the file or else know not to continue if it fails.
                                            if (client.Retrieve(file))
                                            {
                                                FileRecievedEventArgs args = null;
                                                // FileProcessingComplete moves or deletes the file
                                                // once a handler calls NotifyComplete.
                                                DownloadedFile(client, file, FileProcessingComplete, out args);
                                                if (args != null)
                                                {
                                                    args.Client = client;
                                                    handlers.Add(args);
                                                }

                                                // If it is the daddy then put it in the children's post office too!
                                                if (settings != null && settings.IsParent && settings.NumberOfChildren > 0)
                                                {
                                                    // Reads the cached copy back from disk at the cache
                                                    // stream's path.
                                                    UploadFileToChildOutboxes(client, cacheFolder, cacheFile);
                                                }
                                            }
                                        }
                                    }
                                }

                                foreach (FileRecievedEventArgs item in handlers)
                                {
                                    // Each handler gets at most 500 ms, so ten unsignalled
                                    // handlers delay the run by up to 5 seconds. After a timeout
                                    // the cache is closed anyway.
                                    item.WaitHandle.WaitOne(500);

                                    item.File.Cache.Close();
                                    item.Dispose();
                                }

                                // Deletion errors are ignored, for example when a cached file is
                                // still open.
                                try { cacheFolder.Delete(true); }
                                catch { }
                            }
                            else
                                DownloadError(FtpMessage.CreateError(string.Format("{0} ({1})", Language.srFailedToList, ZallaTix.GlobalOutbox), client.GetLastException(), client.Settings));
                        }
                    }
                    else
                        DownloadError(FtpMessage.CreateError(Language.srFailedToConnect, client.GetLastException(), ftpTimer.FtpSetup));
                }
                catch (Exception ex)
                {
                    DownloadError(FtpMessage.CreateError(Language.srErrorOccuredOnAutoDownload, ex, ftpTimer.FtpSetup));
                }
                finally
                {
                    if (client != null)
                    {
                        client.Close();
                        client.MessageLog -= new FtpClient.MessageLogHandler(client_MessageLog);
                    }
                    ftpTimer.Restart();
                }
            }
        }

        /// <summary>
        /// Runs through NotifyComplete. With MoveAfterDownload set, a parent moves the file out of
        /// the outbox and a child deletes it from its own outbox. Any exception is swallowed,
        /// including the null access when Settings is not a ConnectionSettings.
        /// </summary>
        private void FileProcessingComplete(FileRecievedEventArgs args)
        {
            try
            {
                var connectionSettings = args.Client.Settings as ConnectionSettings;
                if (connectionSettings.MoveAfterDownload)
                {
                    if (connectionSettings.IsParent)
                        MoveOutBoxFile(args.Client, args.File);
                    else
                        args.Client.Delete(args.File.FullPath);
                }
            }
            catch (Exception)
            {
                // I can't think of anything that would throw here...nor of anywhere to direct this problem
                // other than to real FTP administrators.
            }
        }

        private DirectoryInfo GetTempDownloadDirectory()
        {
            string tempPath = string.Empty;

            // Draws random names until one does not exist, then creates that folder.
            do
            {
                tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            } while (Directory.Exists(tempPath));

            return Directory.CreateDirectory(tempPath);
        }

        /// <summary>
        /// Opens a cache file under rootDirectory that mirrors the storage path, and attaches it as
        /// storage.Cache; CheckFtp closes it later. FileShare.ReadWrite lets
        /// UploadFileToChildOutboxes reopen the file while it is still open here.
        /// </summary>
        private bool AssignCacheStream(FtpStorage storage, DirectoryInfo rootDirectory, out FileStream stream)
        {
            stream = null;

            try
            {
                string rootPath = Path.GetFullPath(rootDirectory.FullName);
                // The trailing separator keeps a sibling such as C:\Temp\abc2 from passing as
                // inside C:\Temp\abc.
                if (!rootPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    rootPath += Path.DirectorySeparatorChar;

                string tempFilename = Path.GetFullPath(Path.Combine(rootDirectory.FullName, storage.FullPath));
                // A path that resolves outside the root, such as "../x" or a rooted path that
                // Path.Combine keeps as is, is rejected.
                if (!tempFilename.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                    return false;

                string tempFolder = Path.GetDirectoryName(tempFilename);

                if (!Directory.Exists(tempFolder))
                    Directory.CreateDirectory(tempFolder);

                stream = new FileStream(tempFilename, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                storage.Cache = stream;
            }
            catch
            {
                // Only a stream that was opened before a later failure is closed here.
                if (stream != null)
                    stream.Close();

                return false;
            }
            return true;
        }

        /// <summary>
        /// Makes the cached file's path relative to the cache folder, then drops everything up to
        /// and including the outbox name and the following separator. A file cached at
        /// cache/outbox/a/b.dat becomes a/b.dat. This relative path is rebuilt under each child
        /// outbox 1 to NumberOfChildren, and the file is stored there through the same client.
        /// </summary>
        private void UploadFileToChildOutboxes(FtpOverHttpClient client, DirectoryInfo cacheFolder, FileInfo file)
        {
            ConnectionSettings settings = client.Settings as ConnectionSettings;

            if (settings.IsParent && settings.NumberOfChildren > 0)
            {
                string strOutbox = GetGlobalOutBoxLocation(settings);

                Uri cacheUri = new Uri(cacheFolder.FullName);
                Uri fileUri = new Uri(file.FullName);

                string strRelativeFullPath = cacheUri.MakeRelativeUri(fileUri).ToString();
                strRelativeFullPath = strRelativeFullPath.Remove(0, strRelativeFullPath.IndexOf(strOutbox) + strOutbox.Length + 1);
                // MakeRelativeUri escapes characters such as spaces, so unescaping restores the
                // real file name.
                strRelativeFullPath = Uri.UnescapeDataString(strRelativeFullPath);

                if (File.Exists(file.FullName))
                {
                    for (int i = 1; i < settings.NumberOfChildren + 1; i++)
                    {
                        // A new stream per child makes each upload read the file from its start.
                        using (FileStream fileStream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            // GetDirectoryName returns platform separators, so they are turned
                            // back into '/' for the FTP path.
                            string childOutbox = FtpClient.PathCombine(GetGlobalOutBoxChildLocation(i), Path.GetDirectoryName(strRelativeFullPath).Replace(Path.DirectorySeparatorChar, '/'));
                            string fullFilePath = FtpClient.PathCombine(childOutbox, strRelativeFullPath);
                            client.Store(fullFilePath, fileStream);
                        }
                    }
                }
            }
        }

        private void client_MessageLog(FtpClientSettings settings, FtpClient.MessageState state, DateTime dt, string message)
        {
            FireMessageLog(ZallaTix.MessageLogSession.DownloadAuto, settings, state, dt, message);
        }

        private void FireMessageLog(ZallaTix.MessageLogSession session, FtpClientSettings settings, FtpClient.MessageState state, DateTime dt, string message)
        {
            if (this.MessageLog != null)
                MessageLog(session, settings, state, dt, message);
        }

        /// <summary>
        /// Lists the working directory and looks for the outbox name, ignoring case. If it is
        /// missing, the method tries to create it, and returns false only when that fails. A failed
        /// listing is reported and also returns false.
        /// </summary>
        private bool GlobalOutboxExists(FtpOverHttpClient client)
        {
            bool ret = true;
            List<FtpStorage> directoryItems = new List<FtpStorage>();
            if (ret = client.ListDirectory(out directoryItems))
            {
                string outbox = this.GetGlobalOutBoxLocation(client.Settings as ConnectionSettings);
                Predicate<FtpStorage> predicate = (storage =>
                {
                    return storage.Name.ToLower() == outbox.ToLower();
                });

                if (!directoryItems.Exists(predicate) && !client.MakeDirectory(outbox))
                    ret = false;
            }
            else
            {
                DownloadError(FtpMessage.CreateError(string.Format("{0} ({1})", Language.srFailedToList, client.WorkingDirectory), client.GetLastException(), client.Settings));
            }
            return ret;
        }

        /// <summary>
        /// A parent, or null settings, uses the global outbox; a child uses the global outbox name
        /// followed by its ChildID.
        /// </summary>
        private string GetGlobalOutBoxLocation(ConnectionSettings settings)
        {
            if (settings != null && !settings.IsParent)
            {
                return GetGlobalOutBoxChildLocation(settings.ChildID);
            }
            return ZallaTix.GlobalOutbox;
        }

        /// <summary>
        /// Runs on every check. MakeDirectory's result is ignored, so outboxes that already exist
        /// cause no error.
        /// </summary>
        private void CreateChildOutboxes(FtpClient client)
        {
            ConnectionSettings settings = client.Settings as ConnectionSettings;

            if (settings.IsParent)
            {
                for (int i = 1; i < settings.NumberOfChildren + 1; i++)
                {
                    client.MakeDirectory(GetGlobalOutBoxChildLocation(i));
                }
            }
        }

        /// <summary>
        /// ChildID 3 gives the global outbox name with "3" appended.
        /// </summary>
        private string GetGlobalOutBoxChildLocation(int childID)
        {
            return string.Format("{0}{1}", ZallaTix.GlobalOutbox, childID);
        }

        #region FtpDownload events

        public delegate void FilesToDownloadEventHandler(object sender, int fileCount);

        #endregion FtpDownload events

        #endregion Instance Methods
    }
}
