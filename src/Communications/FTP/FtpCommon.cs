/*
 * Provides shared string constants, the callback delegate types used across the FTP classes, and a
 * copy helper based on serialization. GlobalOutbox and Unresolved are also the two folder names
 * FtpManager treats as system folders. The delegates fix the signatures of the error,
 * file-received and log events that the download, upload and manager classes raise.
 * MessageLogSession tags each log message with the kind of session that produced it.
 */
using System;
using System.Collections.Generic;
using PrimeWorks.CommonData;
using Valmebex.CommonStuff;
using System.IO;
using Valmebex.Utilities;

namespace Valmebex.Communications.FTP
{
    /// <summary>
    /// Holds common properties and delegates
    /// </summary>
    public class ZallaTix
    {
        public const string GlobalOutbox = "global_outbox";
        public const string Unresolved = "Unresolved";
        public const string LOGDATA = "logdata";
        public const string ALARM = "ALARM";
        public const string ALMCLR = "ALMCLR";
        public const string ALMECO = "ALMECO";
        public const string CMD = "CMD";
        public const string INBOX = "Inbox";
        public const string FileExtension = ".TXT";
        

        #region Delegates
        public delegate void ErrorOccurredEventHandler(object sender, FtpMessage error);
        public delegate void ManualDownloadDelegate(string a_strLoggerType, List<string> a_strSerialNumbers, DateTime a_dtMin, DateTime a_dtMax);
        public delegate void FileReceivedEventHandler(object sender, ZallaTixStorage detail);
        public delegate void ManualDownloadFileReceivedEventHandler(object sender, ZallaTixStorage file);
        public delegate void MessageLog(MessageLogSession session, FtpClientSettings settings, FtpClient.MessageState state, DateTime dt, string message);
        public enum MessageLogSession
        {
            DownloadAuto,
            ManageAuto,
            Upload,
            DownloadManual
        }
        #endregion

        #region Methods
        /// <summary>
        /// Used as a deep copy method.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="item"></param>
        /// <returns></returns>
        public static T DeepCopy<T>(T item)
        {
            // A null item is returned unchanged, and no serializer is built for it.
            if (item == null)
                return item;
            // The serializer is created for the runtime type rather than T, so a derived object
            // passed as its base type is copied as the derived type. The type must be one
            // DataContractSerializer can write and read back, or the copy throws.
            System.Runtime.Serialization.DataContractSerializer formatter = new System.Runtime.Serialization.DataContractSerializer(item.GetType());
            MemoryStream stream = new MemoryStream();
            formatter.WriteObject(stream, item);
            // Rewinds the stream so ReadObject starts at the first byte just written. The object
            // read back is a separate graph from the input.
            stream.Seek(0, SeekOrigin.Begin);
            T result = (T)formatter.ReadObject(stream);
            stream.Close();
            return result; 
        } 
        #endregion
    }
}
