/*
 * Lets FtpClient's connections run through an HTTP proxy tunnel when UseHttp is set. Both the
 * control connection and passive data connections are opened through this override. An active-mode
 * data connection is accepted by a local listener instead, so it is not tunnelled.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Valmebex.Communications.FTP.Http
{
    /// <summary>
    /// An FTP client whose connections, control and data, go through an HTTP proxy (CONNECT) when UseHttp is set.
    /// </summary>
    public class FtpOverHttpClient : FtpClient
    {
        public FtpOverHttpClient(HttpFtpClientSettings a_Settings)
            : base(a_Settings)
        {
        }

        protected override TcpClient OpenConnection(string a_strHost, int a_nPort)
        {
            // The cast holds because Settings is set only by the constructor, which takes
            // HttpFtpClientSettings.
            HttpFtpClientSettings settings = (HttpFtpClientSettings)Settings;
            if (!settings.UseHttp)
                return base.OpenConnection(a_strHost, a_nPort);

            // The base call applies the reply timeout, so reads from the proxy obey it too.
            TcpClient proxy = base.OpenConnection(settings.HttpUri.Host, settings.HttpUri.Port);
            try
            {
                NetworkStream stream = proxy.GetStream();
                byte[] request = Encoding.ASCII.GetBytes(string.Format("CONNECT {0}:{1} HTTP/1.1\r\nHost: {0}:{1}\r\n\r\n", a_strHost, a_nPort));
                stream.Write(request, 0, request.Length);

                StringBuilder response = new StringBuilder();
                // Reads one byte at a time until the blank line that ends the headers. This leaves
                // every later byte in the stream for FtpClient's reader.
                while (!response.ToString().EndsWith("\r\n\r\n"))
                {
                    int b = stream.ReadByte();
                    if (b < 0)
                        throw new IOException("The proxy closed the connection.");
                    response.Append((char)b);
                }

                string status = response.ToString().Split('\r')[0];
                // "HTTP/1.1 200 Connection established" passes; "HTTP/1.1 407 Proxy Authentication
                // Required" throws with that status line.
                if (!Regex.IsMatch(status, @"^HTTP/\d\.\d 2\d\d"))
                    throw new WebException(status);
                return proxy;
            }
            catch
            {
                proxy.Close();
                throw;
            }
        }
    }
}
