/*
 * Holds one serial number's search for a manual download and runs it on a thread-pool thread.
 * ThreadPoolCallback calls FindFilesDelegate with the stored client, logger type, serial number
 * and date range, then keeps the result. DoneEvent is set in a finally block, so the waiting
 * thread is released even if the search throws.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Valmebex.Communications.FTP.Http;
using Valmebex.Communications.FTP.Storage;

namespace Valmebex.Communications.FTP
{
    public class FtpDownloadCallback
    {
        #region Propterties

        private FtpDownload.FindFilesDelegate m_FindFilesDelegate;

        public ManualResetEvent DoneEvent { get; private set; }

        private FtpOverHttpClient m_FtpClient;
        private string m_strSerialNumber;
        private string m_strLoggerType;
        private DateTime m_dtMin, m_dtMax;
        /// <summary>
        /// Stays null until the search runs, and remains null when no delegate is set or the
        /// delegate throws.
        /// </summary>
        private List<ZallaTixStorage> m_filesToDownload;
        public List<ZallaTixStorage> FilesToDownload
        {
            get { return m_filesToDownload; }
        }

        public FtpDownload.FindFilesDelegate FindFilesDelegate
        {
            get { return m_FindFilesDelegate; }
            set { m_FindFilesDelegate = value; }
        }

        #endregion Propterties

        #region Construction

        public FtpDownloadCallback(ManualResetEvent a_DoneEvent, FtpOverHttpClient client, string a_strLoggerType, string a_strSerialNumber, DateTime a_dtStart, DateTime a_dtEnd)
        {
            m_FtpClient = client;

            m_strLoggerType = a_strLoggerType;
            m_strSerialNumber = a_strSerialNumber;
            m_dtMin = a_dtStart;
            m_dtMax = a_dtEnd;

            this.DoneEvent = a_DoneEvent;
        }

        #endregion Construction

        #region Delegate Methods

        /// <summary>
        /// The threadContext argument is not used. Without a delegate, the method only signals
        /// DoneEvent.
        /// </summary>
        public void ThreadPoolCallback(Object threadContext)
        {
            try
            {
                if (m_FindFilesDelegate != null)
                {
                    if (Thread.CurrentThread.Name == null)
                        Thread.CurrentThread.Name = "Find Ftp Files For : " + m_strSerialNumber;
                    m_filesToDownload = m_FindFilesDelegate(m_FtpClient, m_strLoggerType, m_strSerialNumber, m_dtMin, m_dtMax);
                }
            }
            finally
            {
                this.DoneEvent.Set();
            }
        }

        #endregion Delegate Methods
    }
}
