/*
 * Represents one FTP listing entry whose name carries a bracketed, comma-separated details section
 * and an underscore-separated destination path. When the base Parse succeeds, the text between the
 * parentheses of Name fills Details, and AddDetails can refill that list from the bytes of a
 * details file. With the details section removed, the name is split on '_': the last piece is the
 * destination file name and the earlier pieces form the folder path. The first two pieces give the
 * logger-type and serial-number folders, unless IsManualDownload is set, in which case they come
 * from the first two segments of FullPath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Valmebex.Communications.FTP.Storage;
using System.Text.RegularExpressions;

namespace Valmebex.Communications.FTP
{
    public class ZallaTixStorage : FtpStorage
    {

        #region Variables

        private delegate string ManageStringDelegate(string strName, int startindex, int endindex);

        private static Regex detailsSectionRegex = null;
        private static Regex detailsFullRegex = null;

        #endregion

        #region Constructors

        static ZallaTixStorage()
        {
            detailsFullRegex = new Regex("(?<sitename>.+)\\((?:(?<detail>(?<name>..)='(?<content>.+?)'),?)+\\)");
            // The greedy .+ spans from the first '(' to the last ')', so nested or repeated
            // brackets all land in one details group.
            detailsSectionRegex = new Regex("\\((?<details>.+)\\)");
        }

        public ZallaTixStorage(FtpClientSettings a_ftpClient)
            : base(a_ftpClient)
        {
            Details = new List<string>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Each call to DetailsFromString clears and refills this list, so it only ever holds the
        /// most recently parsed section.
        /// </summary>
        public List<string> Details
        {
            get;
            private set;
        }


        public string DetailsPath
        {
            get
            {
                string strDetailsPath = "";
                // Directories get an empty prefix, so their DetailsFullPath is just
                // "/Details.txt"; a file gives "/<logger type>/<serial>/Details.txt".
                if (!IsDirectory)
                {
                    strDetailsPath += "/" + LoggerTypeFolder;
                    strDetailsPath += "/" + SerialNumberFolder;
                }
                return strDetailsPath;
            }
        }

        public string DetailsFullPath
        {
            get
            {
                return string.Format("{0}/{1}", DetailsPath, DetailsName);
            }
        }

        public string DetailsName
        {
            get
            {
                return "Details.txt";
            }
        }

        public bool HasDetails
        {
            get
            {
                return Details.Count > 0;
            }
        }

        public string DestinationFileName
        {
            get
            {
                if (!IsDirectory)
                {
                    return DestinationFolders[DestinationFolders.Length - 1];
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// This is recomputed on every access. For example, "Logger_123_data.csv(ab='1')" becomes
        /// "Logger_123_data.csv" and splits into ["Logger","123","data.csv"].
        /// </summary>
        private string[] DestinationFolders
        {
            get
            {
                if (!IsDirectory)
                {
                    return RemoveDetails(Name).Split(new char[] { '_' });
                }
                return new string[] { };
            }
        }

        public string DestinationPath
        {
            get
            {
                string loggerDataPath = "";
                if (!IsDirectory)
                {
                    // The loop stops before the last piece, which is the file name, so the example
                    // gives "/Logger/123", and a name without '_' gives an empty path.
                    for (int x = 0; x < DestinationFolders.Length - 1; x++)
                    {
                        loggerDataPath += "/" + DestinationFolders[x];
                    }
                }
                return loggerDataPath;
            }
        }

        public string DestinationFullPath
        {
            get
            {
                return string.Format("{0}/{1}", DestinationPath, DestinationFileName);
            }
        }

        public string LoggerTypeFolder
        {
            get
            {
                if (!IsDirectory)
                {
                    if (IsManualDownload)
                    {
                        // This needs FullPath to have at least two non-empty segments, and the
                        // non-manual branch needs the name to have at least two '_' pieces; with
                        // fewer, the index is out of range.
                        return FullPath.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries)[0];
                    }
                    else
                    {
                        return DestinationFolders[0];
                    }
                }
                else
                {
                    return "";
                }
            }
        }

        public string SerialNumberFolder
        {
            get
            {
                if (!IsDirectory)
                {
                    if (IsManualDownload)
                    {
                        return FullPath.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries)[1];
                    }
                    else
                    {
                        return DestinationFolders[1];
                    }
                }
                else
                {
                    return "";
                }
            }
        }

        public bool IsManualDownload
        {
            get;
            set;
        }

        #endregion

        #region Managements Methods

        /// <summary>
        /// Details and IsManualDownload are not compared, so entries with the same location, name
        /// and size are equal even when their details differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            ZallaTixStorage storage = obj as ZallaTixStorage;
            if (storage == null)
            {
                return false;
            }
            return storage.Path == this.Path &&
                    storage.Name == this.Name &&
                    storage.Size == this.Size;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion
        
        #region Details Methods

        protected virtual void DetailsFromString(string strName)
        {
            // When there are no brackets, the group value is empty, and RemoveEmptyEntries leaves
            // Details empty, which makes HasDetails false.
            var details = detailsSectionRegex.Match(strName).Groups["details"].Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            Details.Clear();
            Details.AddRange(details);
        }

        protected virtual string RemoveDetails(string a_strName)
        {
            // A failed match has Index 0 and Length 0, so a name without brackets comes back
            // unchanged.
            Match m = Regex.Match(a_strName, "\\((?<details>.+)\\)");
            return a_strName.Remove(m.Index, m.Length);
        }

        #endregion

        #region Managment Methods

        public override bool Parse(string a_strLine, string a_strLocation, ParseType parseType = ParseType.List)
        {
            // Details are only re-read when the base parse succeeds; after a failed parse, the
            // previous list stays.
            bool ret = base.Parse(a_strLine, a_strLocation, parseType);
            if (ret)
            {
                DetailsFromString(Name);
            }
            return ret;
        }

        public void AddDetails(byte[] detailbytes)
        {
            string detailsString = Encoding.GetEncoding(1252).GetString(detailbytes);
            // Leading and trailing CR/LF are trimmed and inner lines are joined with commas inside
            // brackets, so the section parser can be reused; "ab='1'\r\ncd='2'\r\n" becomes
            // "(ab='1',cd='2')", giving two entries. A comma inside a line splits that line
            // further.
            string bracket = string.Format("({0})", detailsString.Trim(new[] { '\r', '\n' }).Replace("\r\n", ","));
            DetailsFromString(bracket);
        }

        public byte[] GetData()
        {
            byte[] buffer = new byte[1024];
            MemoryStream memStr = new MemoryStream();

            int bytesRead = 0;
            // The caller's read position is restored afterwards; a non-seekable cache is read only
            // from its current position onward.
            long originalPosition = Cache.Position;
            if (Cache.CanSeek)
            {
                //move back to the beginning
                Cache.Seek(0, SeekOrigin.Begin);
            }
            // The cache is copied in 1024-byte chunks until Read returns 0.
            do
            {
                bytesRead = Cache.Read(buffer, 0, 1024);
                memStr.Write(buffer, 0, bytesRead);
            } while (bytesRead > 0);
            if (Cache.CanSeek)
            {
                Cache.Seek(originalPosition, SeekOrigin.Begin);
            }
            return memStr.ToArray();
        }

        #endregion
    }
}
