/*
 * Carries one downloaded file to NewFileReceived handlers and lets a handler signal when it has
 * finished with the file. NotifyComplete runs the completion callback before setting the wait
 * handle, so a thread waiting on WaitHandle resumes only after the callback's work has run. For
 * manual downloads both the callback and the handle are null, and the call does nothing.
 */
using System;
using Valmebex.Communications.FTP.Http;
using System.Threading;

namespace Valmebex.Communications.FTP
{
    public class FileRecievedEventArgs : EventArgs, IDisposable
    {
        private bool m_Disposed;
        private Action<FileRecievedEventArgs> m_Callback;

        public ZallaTixStorage File { get; private set; }

        public ManualResetEvent WaitHandle { get; private set; }

        public bool IsAutomaticDownload { get; private set; }

        /// <summary>
        /// Set by FtpDownload for automatic downloads, so that the completion callback can move or
        /// delete the file over the same connection.
        /// </summary>
        public FtpOverHttpClient Client { get; set; }

        public FileRecievedEventArgs(Action<FileRecievedEventArgs> completedCallback, ZallaTixStorage file, ManualResetEvent waitHandle, bool isAutoDownload)
        {
            this.WaitHandle = waitHandle;
            this.File = file;
            this.IsAutomaticDownload = isAutoDownload;

            m_Callback = completedCallback;
        }

        ~FileRecievedEventArgs()
        {
            if (!m_Disposed)
                this.Dispose();
        }

        public void NotifyComplete()
        {
            if (m_Callback != null)
                m_Callback(this);
            if (WaitHandle != null)
                WaitHandle.Set();
        }

        public void Dispose()
        {
        }
    }
}
