/*
 * Extends the HTTP-capable FTP client settings with a parent/child outbox role and a switch for
 * moving files after download. Both constructors default to a parent with no children that moves
 * files after download. Clone gives a copy with its own NetworkCredential. Copy pulls these fields
 * plus HttpUri and UseHttp from another ConnectionSettings. Equals adds the role fields to the
 * base comparison, and ConnectionSettingsComparer forwards to these overrides.
 */
using Valmebex.Communications.FTP.Http;
using System;
using System.Collections.Generic;
using System.Net;

namespace Valmebex.Communications.FTP
{
    public class ConnectionSettings : HttpFtpClientSettings
    {
        /// <summary>
        /// A parent reads the global outbox, moves files after download and fills the child
        /// outboxes. A non-parent reads only the outbox numbered by ChildID.
        /// </summary>
        public bool IsParent { get; set; }
        public int ChildID { get; set; }
        /// <summary>
        /// Child outboxes are numbered 1 to this value; 0 means none are created or filled.
        /// </summary>
        public int NumberOfChildren { get; set; }
        /// <summary>
        /// When false, processed files are neither moved nor deleted from the outbox.
        /// </summary>
        public bool MoveAfterDownload { get; set; }

        public ConnectionSettings(string ftpAddress, Uri httpAddress, NetworkCredential credentials)
            : base(ftpAddress, httpAddress, credentials)
        {
            this.IsParent = true;
            this.ChildID = 0;
            this.NumberOfChildren = 0;
            this.MoveAfterDownload = true;
        }

        public ConnectionSettings(Uri ftpAddress, Uri httpAddress, NetworkCredential credentials)
            : base(ftpAddress, httpAddress, credentials)
        {
            this.IsParent = true;
            this.ChildID = 0;
            this.NumberOfChildren = 0;
            this.MoveAfterDownload = true;
        }

        public ConnectionSettings Clone()
        {
            // MemberwiseClone copies the Credentials reference, so a fresh NetworkCredential with
            // the same user name, password and domain stops the clone from sharing it.
            ConnectionSettings retVal = (ConnectionSettings)this.MemberwiseClone();
            retVal.Credentials = new NetworkCredential(this.Credentials.UserName, this.Credentials.Password, this.Credentials.Domain);
            return retVal;
        }

        public override bool Equals(object obj)
        {
            if (obj is ConnectionSettings)
            {
                ConnectionSettings other = obj as ConnectionSettings;
                // MoveAfterDownload takes no part here, so settings that differ only in that flag
                // compare equal when the base comparison agrees.
                return other.ChildID == this.ChildID && other.IsParent == this.IsParent && other.NumberOfChildren == this.NumberOfChildren && base.Equals(obj);
            }
            else
                return base.Equals(obj);
        }

        public override void Copy(FtpClientSettings a_CopyFrom)
        {
            base.Copy(a_CopyFrom);
            if (a_CopyFrom is ConnectionSettings)
            {
                this.IsParent = (a_CopyFrom as ConnectionSettings).IsParent;
                this.ChildID = (a_CopyFrom as ConnectionSettings).ChildID;
                this.NumberOfChildren = (a_CopyFrom as ConnectionSettings).NumberOfChildren;
                // HttpUri and UseHttp are set after base.Copy, and only when the source is itself
                // a ConnectionSettings.
                this.HttpUri = (a_CopyFrom as ConnectionSettings).HttpUri;
                this.UseHttp = (a_CopyFrom as ConnectionSettings).UseHttp;
                this.MoveAfterDownload = (a_CopyFrom as ConnectionSettings).MoveAfterDownload;
            }
        }
    }

    public class ConnectionSettingsComparer : IEqualityComparer<ConnectionSettings>
    {
        #region IEqualityComparer<ConnectionSettings> Members

        public bool Equals(ConnectionSettings x, ConnectionSettings y)
        {
            // x must not be null; the result is whatever ConnectionSettings.Equals decides.
            return x.Equals(y);
        }

        public int GetHashCode(ConnectionSettings x)
        {
            return x.GetHashCode();
        }

        #endregion
    }
}
