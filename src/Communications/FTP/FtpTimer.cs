using System.Threading;
using System;

namespace Valmebex.Communications.FTP
{
    /// <summary>
    /// Threading object to wrap the ftp client with a timer object.
    /// </summary>
    public class FtpTimer
    {
        private FtpClientSettings m_ftpSetup = null;
        private Timer m_Timer = null;
        private TimeSpan m_tsInterval;
        private bool m_Running = false;

        public bool IsRunning { get { return m_Running; } }
        public TimeSpan Interval { get { return m_tsInterval; } set { m_tsInterval = value; } }
        public FtpClientSettings FtpSetup { get { return m_ftpSetup; } }
        public Timer Timer { get { return m_Timer; } set { m_Timer = value; } }

        public FtpTimer(FtpClientSettings a_FtpSetup, Timer a_Timer, TimeSpan a_tsInterval)
        {
            m_ftpSetup = a_FtpSetup;
            m_Timer = a_Timer;
            m_tsInterval = a_tsInterval;
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        /// <returns></returns>
        public bool Stop()
        {
            // Timeout.Infinite as the due time disables the timer until the next Restart.
            return m_Running = Restart(Timeout.Infinite);
        }
        /// <summary>
        /// Starts this instance.
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            // The first run comes 1000 ms after starting, not one interval later.
            return Restart(1000);
        }

        /// <summary>
        /// Restarts the timer for the FTP client.
        /// </summary>
        /// <returns></returns>
        public bool Restart()
        {
            // The interval is truncated to whole milliseconds. For example, 90 s gives 90000.
            return Restart((int)m_tsInterval.TotalMilliseconds);
        }
        public bool Restart(int timeMilliseconds)
        {
            m_Running = false;
            // A period of Timeout.Infinite makes each call schedule a single firing. Returns false
            // when no timer is attached.
            if (m_Timer != null)
                return m_Timer.Change(timeMilliseconds, Timeout.Infinite);
            return false;
        }
    }
}
