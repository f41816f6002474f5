/*
 * Holds one FTP server's address, login, data connection mode and an enabled flag, with a copy and
 * a value comparison. New settings start enabled and in passive mode, with ActiveModePort 0, which
 * lets FtpClient's active-mode listener take any free port.
 */
using System.Net;

namespace Valmebex.Communications.FTP
{
    /// <summary>
    /// The address, login and data connection mode of one FTP server.
    /// </summary>
    public class FtpClientSettings
    {
        /// <summary>
        /// host, host:port or ftp://host:port/ (port 21 when none is given).
        /// </summary>
        public string ServerName { get; set; }
        public NetworkCredential Credentials { get; set; }
        public bool UseActiveMode { get; set; }
        public int ActiveModePort { get; set; }
        public bool IsEnabled { get; set; }

        public FtpClientSettings(string a_strServerName, NetworkCredential a_Credentials)
        {
            ServerName = a_strServerName;
            Credentials = a_Credentials;
            IsEnabled = true;
        }

        /// <summary>
        /// A new NetworkCredential is made, so later changes to the source's credential object do
        /// not reach this copy.
        /// </summary>
        public virtual void Copy(FtpClientSettings a_CopyFrom)
        {
            ServerName = a_CopyFrom.ServerName;
            Credentials = new NetworkCredential(a_CopyFrom.Credentials.UserName, a_CopyFrom.Credentials.Password, a_CopyFrom.Credentials.Domain);
            UseActiveMode = a_CopyFrom.UseActiveMode;
            ActiveModePort = a_CopyFrom.ActiveModePort;
            IsEnabled = a_CopyFrom.IsEnabled;
        }

        /// <summary>
        /// Credentials match by UserName and Password; Domain is not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            FtpClientSettings other = obj as FtpClientSettings;
            return other != null && other.ServerName == ServerName
                && other.Credentials.UserName == Credentials.UserName && other.Credentials.Password == Credentials.Password
                && other.UseActiveMode == UseActiveMode && other.ActiveModePort == ActiveModePort && other.IsEnabled == IsEnabled;
        }

        /// <summary>
        /// Uses only ServerName and UserName, which Equals also compares, so equal settings hash
        /// alike: ServerName "srv" with user "u" hashes the string "srv:u".
        /// </summary>
        public override int GetHashCode()
        {
            return (ServerName + ":" + Credentials.UserName).GetHashCode();
        }
    }
}
