/*
 * Turns one line of a Unix-style directory listing into an entry's name, folder, kind, size and
 * modification time, and holds a Cache stream and an Error for callers. FtpClient.ListDirectory
 * creates one instance per listing line and keeps only those whose Parse returns true. A line that
 * returns false leaves the instance unchanged.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Valmebex.Communications.FTP.Storage
{
    /// <summary>
    /// One entry of an FTP directory listing, and the stream its contents are retrieved into.
    /// </summary>
    public class FtpStorage
    {
        public enum ParseType
        {
            List
        }

        /// <summary>
        /// The fields, in order, are a type letter (-, d or l), the permissions, link count, owner
        /// and group, then the size, a three-letter month, the day, and either a clock time or a
        /// four-digit year. The name is everything after one more space, so it may contain spaces.
        /// </summary>
        private static Regex s_ListRegex = new Regex(@"^(?<type>[-dl])\S*\s+\d+\s+\S+\s+\S+\s+(?<size>\d+)\s+(?<month>[A-Za-z]{3})\s+(?<day>\d{1,2})\s+(?:(?<time>\d{1,2}:\d{2})|(?<year>\d{4}))\s(?<name>.+)$");

        /// <summary>
        /// FtpClient.ListDirectory builds entries through Activator.CreateInstance with these
        /// settings, so a subclass needs a constructor taking just this argument.
        /// </summary>
        public FtpStorage(FtpClientSettings a_ClientSettings)
        {
            ClientSettings = a_ClientSettings;
        }

        #region Properties

        public FtpClientSettings ClientSettings { get; private set; }
        public string Name { get; set; }
        /// <summary>
        /// The folder that was listed.
        /// </summary>
        public string Path { get; set; }
        public string FullPath { get { return FtpClient.PathCombine(Path, Name); } }
        public bool IsDirectory { get; set; }
        public long Size { get; set; }
        public DateTime Modified { get; set; }
        public Stream Cache { get; set; }
        public Exception Error { get; set; }

        #endregion

        /// <summary>
        /// Reads one line of a Unix-style LIST reply; false for a line that is no entry.
        /// </summary>
        public virtual bool Parse(string a_strLine, string a_strLocation, ParseType parseType = ParseType.List)
        {
            Match match = s_ListRegex.Match(a_strLine ?? string.Empty);
            string name = match.Groups["name"].Value;
            if (!match.Success || name == "." || name == "..")
                return false;

            // A month abbreviation that is not in English throws FormatException rather than
            // returning false.
            int month = DateTime.ParseExact(match.Groups["month"].Value, "MMM", CultureInfo.InvariantCulture).Month;
            int day = int.Parse(match.Groups["day"].Value);
            if (match.Groups["year"].Success)
                Modified = new DateTime(int.Parse(match.Groups["year"].Value), month, day);
            else
            {
                TimeSpan time = TimeSpan.Parse(match.Groups["time"].Value);
                Modified = new DateTime(DateTime.Now.Year, month, day).Add(time);
                // A clock-time line has no year, so the current year is assumed; a result more
                // than one day ahead of now moves back a year.
                if (Modified > DateTime.Now.AddDays(1))
                    Modified = Modified.AddYears(-1);
            }

            Name = name;
            Path = a_strLocation;
            IsDirectory = match.Groups["type"].Value == "d";
            Size = long.Parse(match.Groups["size"].Value);
            return true;
        }
    }
}
