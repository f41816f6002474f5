/*
 * Coordinates FTP downloading and uploading and hands the results to subscribers on dedicated
 * worker threads. Handlers for FtpDownload and FtpUpload events only queue what they receive:
 * errors go to an error queue, manually requested files to a manual queue, and automatic files
 * with their event arguments to a download queue. StartAll subscribes to those events, starts one
 * thread per queue and then starts the downloader; each thread drains its queue and raises
 * NewFileReceived, ManualDownloadFileReceived or ErrorOccurred. Shutdown stops the downloader and
 * uploader, sets the exit flag, quits the queues and unsubscribes, and Restart chooses between
 * these actions based on the settings. Uploads bypass the queues and run on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using PrimeWorks.CommonData;
using Valmebex.CommonStuff;

namespace Valmebex.Communications.FTP
{
    /// <summary>
    /// Handles the upload and download of data files.
    /// </summary>
    public class FtpManager
    {
        private FtpDownload m_FtpDownload;
        private FtpUpload m_FtpUpload;

        private Thread m_ErrorThread = null;
        private Thread m_AutoFileReceived = null;
        private Thread m_ManualFileReceived = null;

        /// <summary>
        /// Ends the three worker loops. It also tells StartAll that Shutdown removed the event
        /// handlers and they must be added back.
        /// </summary>
        private bool m_Exit = false;
        /// <summary>
        /// True between StartAll and Shutdown. StartAll does nothing while this flag is set.
        /// </summary>
        public bool m_Connected = false;

        public event ZallaTix.MessageLog MessageLog;

        //Threading Objects
        private ThreadMessageQueue<ZallaTixStorage> m_UploadQueue = new ThreadMessageQueue<ZallaTixStorage>();
        /// <summary>
        /// Automatic downloads are queued together with their event args, not just the file, so the
        /// worker can call NotifyComplete after processing.
        /// </summary>
        private ThreadMessageQueue<FileRecievedEventArgs> m_DownloadQueue = new ThreadMessageQueue<FileRecievedEventArgs>();
        private ThreadMessageQueue<ZallaTixStorage> m_ManualDownloadQueue = new ThreadMessageQueue<ZallaTixStorage>();
        private ThreadMessageQueue<FtpMessage> m_ErrorQueue = new ThreadMessageQueue<FtpMessage>();

        public event ZallaTix.FileReceivedEventHandler NewFileReceived;
        public event ZallaTix.ErrorOccurredEventHandler ErrorOccurred;
        public event FtpDownload.FilesToDownloadEventHandler FilesToDownload;
        public event ZallaTix.ManualDownloadFileReceivedEventHandler ManualDownloadFileReceived;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="a_tsCheckDelay"></param>
        /// <param name="a_lstClientSettings"></param>
        public FtpManager(TimeSpan a_tsCheckDelay, List<ConnectionSettings> a_lstClientSettings)
        {
            m_FtpDownload = new FtpDownload(a_tsCheckDelay, a_lstClientSettings);
            m_FtpDownload.NewFileReceived += new EventHandler<FileRecievedEventArgs>(m_FtpDownload_NewFileReceived);
            m_FtpDownload.ErrorOccurred += new ZallaTix.ErrorOccurredEventHandler(m_Ftp_ErrorOccurred);
            m_FtpDownload.FilesToDownload += new FtpDownload.FilesToDownloadEventHandler(m_FtpDownload_FilesToDownload);
            m_FtpDownload.MessageLog += new ZallaTix.MessageLog(m_Ftp_MessageLog);

            m_FtpUpload = new FtpUpload();
            m_FtpUpload.ErrorOccurred += new ZallaTix.ErrorOccurredEventHandler(m_Ftp_ErrorOccurred);
            m_FtpUpload.MessageLog += new ZallaTix.MessageLog(m_Ftp_MessageLog);
        }

        public FtpDownload FtpDownload { get { return m_FtpDownload; } }
        /// <summary>
        /// Builds a new list on every call, holding the two special folder names plus the "." and
        /// ".." directory entries.
        /// </summary>
        public static List<string> FtpSystemFolders { get { return new List<string> { ZallaTix.GlobalOutbox, ZallaTix.Unresolved, ".", ".." }; } }
        
        #region EventHandlers

        void m_Ftp_ErrorOccurred(object sender, FtpMessage error)
        {
            // Only queues the error; it reaches subscribers later, on the error thread.
            m_ErrorQueue.Put(error);
        }

        /// <summary>
        /// Adds the new file to the queue.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        void m_FtpDownload_NewFileReceived(object sender, FileRecievedEventArgs args)
        {
            // Manual and automatic files go to separate queues, and each queue is drained by its
            // own thread.
            if (args.File.IsManualDownload)
                m_ManualDownloadQueue.Put(args.File);
            else
                m_DownloadQueue.Put(args);
        }

        void m_FtpDownload_FilesToDownload(object sender, int fileCount)
        {
            if (FilesToDownload != null)
                FilesToDownload(sender, fileCount);
        }

        void m_Ftp_MessageLog(ZallaTix.MessageLogSession session, FtpClientSettings settings, FtpClient.MessageState state, DateTime dt, string message)
        {
            if (MessageLog != null)
                MessageLog(session, settings, state, dt, message);
        }

        /// <summary>
        /// Forwards a log message that carries no session, tagging it as an automatic download.
        /// </summary>
        void client_MessageLog(FtpClientSettings settings, FtpClient.MessageState state, DateTime dt, string message)
        {
            if (MessageLog != null)
                MessageLog(ZallaTix.MessageLogSession.DownloadAuto, settings, state, dt, message);
        }

        #endregion

        /// <summary>
        /// start new thread for file processing
        /// </summary>
        public void StartAll()
        {
            if (!m_Connected)
            {
                // Shutdown removed these handlers, so they are added back only when restarting
                // after it. Adding them on the first start would duplicate the constructor's
                // subscriptions and deliver every event twice.
                if (m_Exit)
                {
                    // Shutdown unsubscribed from the downloads and uploads.
                    m_FtpDownload.NewFileReceived += new EventHandler<FileRecievedEventArgs>(m_FtpDownload_NewFileReceived);
                    m_FtpDownload.ErrorOccurred += new ZallaTix.ErrorOccurredEventHandler(m_Ftp_ErrorOccurred);
                    m_FtpDownload.FilesToDownload += new FtpDownload.FilesToDownloadEventHandler(m_FtpDownload_FilesToDownload);
                    m_FtpDownload.MessageLog += new ZallaTix.MessageLog(m_Ftp_MessageLog);
                    m_FtpUpload.ErrorOccurred += new ZallaTix.ErrorOccurredEventHandler(m_Ftp_ErrorOccurred);
                    m_FtpUpload.MessageLog += new ZallaTix.MessageLog(m_Ftp_MessageLog);
                }
                m_Exit = false;
                m_Connected = true;

                // A thread is created only if none exists or the previous one has ended, so
                // repeated calls do not put two workers on one queue.
                if (m_ErrorThread == null || !m_ErrorThread.IsAlive)
                {
                    m_ErrorThread = new Thread(FtpErrorOccurred);
                    m_ErrorThread.Name = "Ftp Error Reporting";
                    m_ErrorThread.Start();
                }

                if (m_AutoFileReceived == null || !m_AutoFileReceived.IsAlive)
                {
                    m_AutoFileReceived = new Thread(FtpFileReceived);
                    m_AutoFileReceived.Name = "Ftp Download (Auto)";
                    m_AutoFileReceived.Start();
                }

                if (m_ManualFileReceived == null || !m_ManualFileReceived.IsAlive)
                {
                    m_ManualFileReceived = new Thread(FtpFileReceivedManually);
                    m_ManualFileReceived.Name = "Ftp Download (Manual)";
                    m_ManualFileReceived.Start();
                }

                // The downloader starts last, after the threads that consume its events are
                // running.
                m_FtpDownload.Start();
            }
        }
        
        /// <summary>
        /// Shuts down this manager.
        /// </summary>
        public void Shutdown()
       {
            // The shutdown report is queued before the error queue is told to quit.
            m_ErrorQueue.Put(FtpMessage.CreateReport(Language.srStartShutdown));
            m_FtpDownload.Stop();

            m_FtpUpload.Stop = true;

            m_Exit = true;
            m_Connected = false;
            m_ManualDownloadQueue.Quit();
            m_DownloadQueue.Quit();
            m_ErrorQueue.Quit();

            // Removing a handler through a new delegate instance works, because delegates with the
            // same target and method compare equal.
            m_FtpDownload.NewFileReceived -= new EventHandler<FileRecievedEventArgs>(m_FtpDownload_NewFileReceived);
            m_FtpDownload.ErrorOccurred -= new ZallaTix.ErrorOccurredEventHandler(m_Ftp_ErrorOccurred);
            m_FtpDownload.FilesToDownload -= new FtpDownload.FilesToDownloadEventHandler(m_FtpDownload_FilesToDownload);
            m_FtpDownload.MessageLog -= new ZallaTix.MessageLog(m_Ftp_MessageLog);
            m_FtpUpload.ErrorOccurred -= new ZallaTix.ErrorOccurredEventHandler(m_Ftp_ErrorOccurred);
            m_FtpUpload.MessageLog -= new ZallaTix.MessageLog(m_Ftp_MessageLog);
        }

        /// <summary>
        /// Restarts this manager to reflect the new settings.
        /// </summary>
        /// <param name="a_FtpSettings"></param>
        public void Restart(FtpSettings a_FtpSettings)
        {
            // If enabled and running, the downloader gets the new settings; if enabled but
            // stopped, a full start runs. If disabled, Shutdown runs whether or not the manager
            // was running.
            if (a_FtpSettings.IsEnabled)
            {
                if (m_Connected)
                    m_FtpDownload.Restart(a_FtpSettings);
                else
                    StartAll();
            }
            else
                Shutdown();
        }

        public void ClearManualDownloadQueue()
        {
            m_ManualDownloadQueue.Clear();
        }

        /// <summary>
        /// Uploads the messages to the ftp site.
        /// </summary>
        /// <param name="selectedSettings"></param>
        /// <param name="messages"></param>
        /// <param name="loggerDirectory"></param>
        /// <returns></returns>
        public bool Upload(FtpClientSettings selectedSettings, List<FTPMessage> messages, string loggerDirectory)
        {
            // Runs synchronously on the caller's thread and returns the uploader's result.
            return m_FtpUpload.SendMessages(selectedSettings, messages, loggerDirectory);
        }

        public static ConnectionSettings FindServer(Uri serverUri, NetworkCredential credentials, List<ConnectionSettings> list)
        {
            // A match needs the same server text as serverUri.ToString(), plus the same user name
            // and password.
            ConnectionSettings foundSetup = list.Find(settings => settings.ServerName == serverUri.ToString() && settings.Credentials.UserName == credentials.UserName && settings.Credentials.Password == credentials.Password);

            if (foundSetup == null)
                foundSetup = new ConnectionSettings(serverUri.ToString(), new Uri("http://localhost"), credentials);
            return foundSetup;
        }

        #region "File Downloading/Upload Methods"
    

        /// <summary>
        /// Processes automatically downloaded files.
        /// </summary>
        private void FtpFileReceived()
        {
            ZallaTixStorage currentLoggerDetailsFile = null;
            do
            {
                // Peek leaves the item in the queue while subscribers process it. It is removed
                // with Get only after NewFileReceived returns, or in the catch when processing
                // throws.
                FileRecievedEventArgs fileEventArgs = m_DownloadQueue.Peek(true);
                try
                {
                    if (fileEventArgs == null) //Only exits lock on timeout or quit message
                        continue;
                    
                    currentLoggerDetailsFile = fileEventArgs.File;

                    if (currentLoggerDetailsFile != null)
                    {
                        if (NewFileReceived != null)
                            NewFileReceived(this, currentLoggerDetailsFile);

                        m_DownloadQueue.Get(true);
                    }
                }
                catch (Exception ex)
                {
                    m_DownloadQueue.Get(true);
                    m_ErrorQueue.Put(FtpMessage.CreateError(string.Format("{0}: {1}", Language.srFailedToRetrieve, currentLoggerDetailsFile.FullPath), ex, currentLoggerDetailsFile.ClientSettings));
                }
                finally
                {
                    // NotifyComplete runs for every item that was peeked, whether its handling
                    // succeeded or failed.
                    if (fileEventArgs != null)
                        fileEventArgs.NotifyComplete();
                }
            }
            while (!m_Exit);
        }

        /// <summary>
        /// Processes manually downloaded files.
        /// </summary>
        private void FtpFileReceivedManually()
        {
            ZallaTixStorage currentLoggerDetailsFile = null;
            do
            {
                try
                {
                    // Unlike the automatic loop, this loop removes the file from the queue before
                    // handling it, so a failing handler does not leave the file behind.
                    currentLoggerDetailsFile = m_ManualDownloadQueue.Get(true);

                    // Both events are raised for a manual file: NewFileReceived first, then
                    // ManualDownloadFileReceived.
                    if (currentLoggerDetailsFile != null && currentLoggerDetailsFile.IsManualDownload)
                    {
                        if (NewFileReceived != null)
                            NewFileReceived(this, currentLoggerDetailsFile);

                        if (ManualDownloadFileReceived != null)
                            ManualDownloadFileReceived(this, currentLoggerDetailsFile);
                    }
                }
                catch(Exception ex)
                {
                    // A failure is reported through the error queue with the file path and its
                    // client settings, and the loop moves on to the next file.
                    m_ErrorQueue.Put(FtpMessage.CreateError(string.Format("{0}: {1}", Language.srFailedToRetrieve, currentLoggerDetailsFile.FullPath), ex, currentLoggerDetailsFile.ClientSettings));
                }
            }
            while (!m_Exit);
        }

        private void FtpErrorOccurred()
        {
            FtpMessage error = null;
            do
            {
                // A null from the queue is skipped, and the loop ends once m_Exit is set.
                error = m_ErrorQueue.Get(true);
                if (error != null)
                {
                    if (ErrorOccurred != null)
                        ErrorOccurred(this, error);
                }
            }
            while (!m_Exit);
        }
        #endregion

        /// <summary>
        /// If the timer has passed it's run, it will restart it.
        /// </summary>
        /// <param name="ftpClientSettings"></param>
        /// <returns></returns>
        public bool ForceNewDataCheck(FtpClientSettings ftpClientSettings, out bool isRunning)
        {
            // isRunning stays false when no timer matches.
            isRunning = false;
            // Each entry pairs client settings with a timer. The first entry whose settings equal
            // the argument decides the result.
            foreach (FtpTimer timer in m_FtpDownload.FtpClientSettings)
            {
                if (timer.FtpSetup.Equals(ftpClientSettings))
                {
                    isRunning = timer.IsRunning;
                    // A stopped timer is rearmed to fire once after 1000 ms, and the result of
                    // Timer.Change is returned. A running timer is left alone and true is
                    // returned.
                    if (!timer.IsRunning)
                        return timer.Restart(1000);
                    return true;
                }
            }
            // Returned when no timer exists for these settings.
            return false;
        }
    }

    /// <summary>
    /// An immutable error, message or report entry, created only through its three factory methods.
    /// CreateError fills in both the settings and the exception, CreateMessage only the settings,
    /// and CreateReport neither.
    /// </summary>
    public class FtpMessage
    {
        #region Private Members
        private FtpErrorType m_ErrorType;
        private DateTime m_dt;
        private FtpClientSettings m_FtpClientInfo;
        private string m_strMessage = string.Empty;
        private Exception m_Exception;
        #endregion

        #region Public Properties
        public enum FtpErrorType
        {
            Error,
            Message,
            Report
        }

        public FtpErrorType ErrorType { get { return m_ErrorType; } }
        public DateTime DateTime { get { return m_dt; } }
        public FtpClientSettings FtpClientInfo { get { return m_FtpClientInfo; } }
        public string Message { get { return m_strMessage; } }
        public Exception Exception { get { return m_Exception; } }

        public static FtpMessage CreateError(string a_strMessage, Exception a_ex, FtpClientSettings a_FtpClient)
        {
            return new FtpMessage(a_strMessage, a_ex, a_FtpClient, FtpErrorType.Error);
        }

        public static FtpMessage CreateMessage(string a_strMessage, FtpClientSettings a_FtpClient)
        {
            return new FtpMessage(a_strMessage, null, a_FtpClient, FtpErrorType.Message);
        }

        public static FtpMessage CreateReport(string a_strMessage)
        {
            return new FtpMessage(a_strMessage, null, null, FtpErrorType.Report);
        }
        #endregion

        #region Constructure
        private FtpMessage(string a_strMessage, Exception a_ex, FtpClientSettings a_FtpClient, FtpErrorType a_errorType)
        {
            // Stamped with local time when the entry is created, not when it is delivered.
            m_dt = DateTime.Now;
            m_strMessage = a_strMessage;
            m_FtpClientInfo = a_FtpClient;
            m_Exception = a_ex;
            m_ErrorType = a_errorType;
        }
        #endregion
    }
}
