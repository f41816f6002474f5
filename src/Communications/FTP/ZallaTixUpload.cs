/*
 * Uploads a batch of messages through an FTP-over-HTTP client into an inbox folder per serial
 * number under a logger directory. SendMessages connects once, creates each inbox directory if it
 * is missing, and stores each message under a time-stamped name. It stops at the first failure or
 * when Stop is set, and it always closes the client and detaches its log handler. Client log lines
 * are forwarded as Upload-session MessageLog events, while success and failure notices go out
 * through ErrorOccurred.
 */
using System;
using System.Collections.Generic;
using PrimeWorks.CommonData;
using Valmebex.Communications.FTP.Http;

namespace Valmebex.Communications.FTP
{
    internal class FtpUpload
    {
        #region Exposed Events

        public event ZallaTix.ErrorOccurredEventHandler ErrorOccurred;
        public event ZallaTix.MessageLog MessageLog;

        public bool Stop { get; set; }

        #endregion

        #region Constructors

        internal FtpUpload()
        { }

        #endregion

        #region Firing Events

        /// <summary>
        /// Successful uploads are reported through the ErrorOccurred event as well, carrying a
        /// message object rather than an error. BeginInvoke runs the handlers asynchronously.
        /// </summary>
        private void FireMessage(string message, FtpClientSettings selectedSettings)
        {
            if (ErrorOccurred != null)
            {
                ErrorOccurred.BeginInvoke(this, FtpMessage.CreateMessage(message, selectedSettings), null, null);
            }
        }

        private void FireError(string message, FtpClientSettings selectedSettings, Exception ex)
        {
            if (ErrorOccurred != null)
            {
                ErrorOccurred.BeginInvoke(this, FtpMessage.CreateError(message, ex, selectedSettings), null, null);
            }
        }

        /// <summary>
        /// Unlike the two methods above, this raises its event synchronously on the calling thread.
        /// </summary>
        private void FireMessageLog(ZallaTix.MessageLogSession session, FtpClientSettings settings, FtpClient.MessageState state, DateTime dt, string message)
        {
            if (MessageLog != null)
            {
                MessageLog(session, settings, state, dt, message);
            }
        }

        #endregion

        #region Generate Unique Name

        private string GenerateUniqueFileName()
        {
            // The stamp is day, month, two-digit year, hour, minute, second and hundredths, so two
            // uploads within the same hundredth of a second get the same name.
            var strUnique = DateTime.Now.ToString("ddMMyyHHmmssff");
            return ZallaTix.CMD + strUnique + ZallaTix.FileExtension;
        }

        #endregion

        public bool SendMessages(FtpClientSettings selectedSettings, List<FTPMessage> messages, string loggerDirectory)
        {
            bool bRet = true;
            // Stop is reset here so that a stop request left over from an earlier run does not
            // cancel this one.
            this.Stop = false;
            // The cast throws for any other settings type before the try block, so no error is
            // fired and no close happens.
            FtpOverHttpClient client = new FtpOverHttpClient((HttpFtpClientSettings)selectedSettings);
            client.MessageLog += new FtpClient.MessageLogHandler(client_MessageLog);
            try
            {
                if (client.Connect())
                {                    
                    foreach (var message in messages)
                    {
                        var directory = FtpClient.FormatPath(loggerDirectory, message.SerialNumber, ZallaTix.INBOX);
                        if (!client.CheckDirectoryExists(directory))
                        {
                            // A failure to create the directory ends the whole batch with false
                            // but raises no error event.
                            if (!client.MakeDirectories(directory))
                            {
                                bRet = false;
                                break;
                            }
                        }
                        
                        // Stop is checked both before and after each store, so a request never
                        // interrupts a store in progress. Stopping still returns true if nothing
                        // had failed.
                        if (this.Stop)
                            break;
                        
                        var filename = FtpClient.FormatFilePath(GenerateUniqueFileName(), loggerDirectory, message.SerialNumber, ZallaTix.INBOX);
                        if (client.Store(filename, message.Content))
                        {
                            FireMessage(string.Format("{0}({1}:{2})", Language.srUploadSuccessful, selectedSettings.ServerName, filename), selectedSettings);
                        }
                        else
                        {
                            FireError(Language.srUploadFailed, selectedSettings, client.GetLastException());
                            bRet = false;
                            break;
                        }
                                                
                        if (this.Stop)
                            break;
                    }
                }
                else
                {
                    FireError(Language.srFailedToConnect, selectedSettings, client.GetLastException());
                    bRet = false;
                }
            }
            catch (Exception ex)
            {
                FireError(Language.srUploadFailed, selectedSettings, ex);
                bRet = false;
            }
            finally
            {
                // This runs on success, failure and exception alike, so the connection and the log
                // subscription never outlive the call.
                client.Close();
                client.MessageLog -= client_MessageLog;
            }
            
            return bRet;
        }

        void client_MessageLog(FtpClientSettings settings, FtpClient.MessageState state, DateTime dt, string message)
        {
            FireMessageLog(ZallaTix.MessageLogSession.Upload, settings, state, dt, message);
        }
    }
}
