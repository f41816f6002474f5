/*
 * Takes an FTP address, user name and password from the command line and puts them in one settings
 * object for an FtpManager. Handlers for the manager's file and error events print to the console,
 * then StartAll runs and the program waits for Enter before calling Shutdown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Valmebex.Communications.FTP;

namespace FtpWatch
{
    /// <summary>
    /// Watches one FTP server's global_outbox: FtpWatch.exe ftp-address user password
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // With fewer than three arguments it prints the usage line and exits. Any extra
            // arguments are ignored.
            if (args.Length < 3)
            {
                Console.WriteLine("usage: FtpWatch.exe <ftp-address> <user> <password>");
                return;
            }

            ConnectionSettings settings = new ConnectionSettings(args[0], new Uri("http://localhost"), new NetworkCredential(args[1], args[2]));
            FtpManager manager = new FtpManager(TimeSpan.FromSeconds(5), new List<ConnectionSettings> { settings });

            // Both handlers are attached before StartAll, so they are in place once watching
            // begins. Each file's data is decoded as UTF-8.
            manager.NewFileReceived += (sender, file) =>
                Console.WriteLine("File {0}\n  Details: {1}\n  Data: {2}", file.FullPath, string.Join(", ", file.Details), Encoding.UTF8.GetString(file.GetData()));
            // The inner exception's message is added in parentheses only when the error carries
            // one.
            manager.ErrorOccurred += (sender, error) =>
                Console.WriteLine("{0}: {1}{2}", error.ErrorType, error.Message, error.Exception == null ? "" : " (" + error.Exception.Message + ")");

            manager.StartAll();
            Console.WriteLine("Watching {0}; press Enter to stop.", args[0]);
            // Blocks until a line is entered; Shutdown runs only after that.
            Console.ReadLine();
            manager.Shutdown();
        }
    }
}
