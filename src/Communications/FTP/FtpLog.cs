/*
 * Keeps an in-memory log of FTP messages per connection and session, and notifies listeners as
 * entries arrive. Each entry is an FtpLogItem filed under a LogKey built from client settings and
 * session type. Add either starts a list for a new key or appends to an existing one, capping it
 * at 500 entries. It raises NewLogCreated or NewLogItemAdded asynchronously for each subscriber.
 * Add, GetItems and GetKeys all work on the dictionary under the same lock object.
 */
using System;
using System.Collections.Generic;
using Valmebex.Communications.FTP;

namespace Valmebex.Communications.FTP
{
    public class FtpLogItem
    {
        public FtpClient.MessageState State { get; set; }
        public DateTime DateTime { get; set; }
        public string Message { get; set; }

        public FtpLogItem(FtpClient.MessageState state, DateTime dt, string message)
        {
            State = state;
            DateTime = dt;
            Message = message;
        }

        public override string ToString()
        {
            string stateName = State.ToString();
            // State names shorter than seven characters get two extra spaces so the tab-separated
            // columns line up; a five-letter state becomes seven characters.
            if(stateName.Length < 7)
                stateName += "  ";
            // Time is shown as hours, minutes, seconds and hundredths. Each line break in the
            // message is followed by four tabs so continuation lines stay under the message
            // column.
            return string.Format("{0}\t{1}:\t{2}\r\n", DateTime.ToString("HH:mm:ss:ff"), stateName, Message.Replace("\r\n", "\r\n\t\t\t\t"));
        }
    }

    public class LogKey
    {
        public FtpClientSettings Settings { get; set; }
        public ZallaTix.MessageLogSession Session { get; set; }

        public LogKey(FtpClientSettings settings, ZallaTix.MessageLogSession session)
        {
            Settings = settings;
            Session = session;
        }

        public override bool Equals(object obj)
        {
            // Two keys match when their settings are equal and their session types are the same.
            return Settings.Equals(((LogKey)obj).Settings) && ((LogKey)obj).Session == Session;
        }

        public override int GetHashCode()
        {
            // The hash is taken from the formatted server, user name and session text.
            return ToString().GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0}:{1} ({2})", Settings.ServerName, Settings.Credentials.UserName, Session);
        }
    }

    public class FtpLog
    {
        public delegate void LogItemEventHandler(object sender, LogKey key, FtpLogItem item);

        public event LogItemEventHandler NewLogCreated;

        public event LogItemEventHandler NewLogItemAdded;

        public event LogItemEventHandler LogItemRemoved;

        private Dictionary<LogKey, List<FtpLogItem>> logs = new Dictionary<LogKey, List<FtpLogItem>>();
        /// <summary>
        /// Returns the dictionary itself rather than a copy, and reading it through this property
        /// does not take lockObject.
        /// </summary>
        public Dictionary<LogKey, List<FtpLogItem>> Logs { get { return logs; } }

        private object lockObject = new object();

        public FtpLog()
        {
        }

        /// <summary>
        /// Callback method for delegates
        /// </summary>
        /// <param name="result"></param>
        private void CallBackMethodForDelegate(IAsyncResult result)
        {
            // Recovers the delegate that BeginInvoke started, so that EndInvoke can complete that
            // asynchronous call.
            var handler = (LogItemEventHandler)((System.Runtime.Remoting.Messaging.AsyncResult)result).AsyncDelegate;
            handler.EndInvoke(result);
        }

        public void Add(FtpClientSettings settings, ZallaTix.MessageLogSession session, FtpClient.MessageState state, DateTime dt, string message)
        {
            System.Threading.Monitor.Enter(lockObject);

            LogKey key = new LogKey(settings, session);
            FtpLogItem item = new FtpLogItem(state, dt, message);

            if (logs.ContainsKey(key))
            {
                logs[key].Add(item);
                if (NewLogItemAdded != null)
                    foreach (LogItemEventHandler handler in NewLogItemAdded.GetInvocationList())
                        handler.BeginInvoke(this, key, item, new AsyncCallback(CallBackMethodForDelegate), null);
                // The append that makes a list reach 501 entries drops its oldest item.
                if (logs[key].Count > 500)
                    logs[key].RemoveAt(0);
            }
            else
            {
                logs.Add(key, new List<FtpLogItem>() { item });
                if (NewLogCreated != null)
                    foreach (LogItemEventHandler handler in NewLogCreated.GetInvocationList())
                        handler.BeginInvoke(this, key, item, new AsyncCallback(CallBackMethodForDelegate), null);
            }
            System.Threading.Monitor.Exit(lockObject);
        }

        public List<FtpLogItem> GetItems(LogKey key)
        {
            List<FtpLogItem> logItems = new List<FtpLogItem>();
            System.Threading.Monitor.Enter(lockObject);

            // The items are copied under the lock so the caller can enumerate them without holding
            // it. A key that was never added makes the dictionary indexer throw
            // KeyNotFoundException.
            logItems.AddRange(logs[key]);

            System.Threading.Monitor.Exit(lockObject);
            return logItems;
        }

        public List<LogKey> GetKeys()
        {
            List<LogKey> keys = new List<LogKey>();
            System.Threading.Monitor.Enter(lockObject);
            keys.AddRange(logs.Keys);
            System.Threading.Monitor.Exit(lockObject);
            return keys;
        }
    }
}
