/*
 * FTP server settings plus an HTTP proxy address and a switch, UseHttp, that FtpOverHttpClient
 * checks. UseHttp starts false, so the proxy is used only once it is set.
 */
using System;
using System.Net;

namespace Valmebex.Communications.FTP.Http
{
    /// <summary>
    /// FTP server settings with an HTTP proxy that the connections may go through.
    /// </summary>
    public class HttpFtpClientSettings : FtpClientSettings
    {
        public Uri HttpUri { get; set; }
        public bool UseHttp { get; set; }

        public HttpFtpClientSettings(string ftpAddress, Uri httpAddress, NetworkCredential credentials)
            : base(ftpAddress, credentials)
        {
            HttpUri = httpAddress;
        }

        /// <summary>
        /// The Uri is passed on as its string form, which FtpClient parses again when it connects.
        /// </summary>
        public HttpFtpClientSettings(Uri ftpAddress, Uri httpAddress, NetworkCredential credentials)
            : this(ftpAddress.ToString(), httpAddress, credentials)
        {
        }

        public override bool Equals(object obj)
        {
            HttpFtpClientSettings other = obj as HttpFtpClientSettings;
            // The static Equals also treats two null HttpUri values as equal; base.Equals compares
            // the remaining fields.
            return other != null && Equals(other.HttpUri, HttpUri) && other.UseHttp == UseHttp && base.Equals(obj);
        }

        /// <summary>
        /// Equal settings still share the base hash.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
