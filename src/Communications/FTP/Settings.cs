/*
 * Holds the FTP configuration (enabled flag, check interval, list view name and the server
 * connections) and reads and writes it in the "FTP" section of ConfigFile. The parameterless
 * constructor loads at once; the other constructor sets only the flag and interval and leaves the
 * server list empty. Load rebuilds the server list from the section's child elements, and Save
 * writes it back using the same attribute names. Passwords pass through ConfigFile.Decrypt on load
 * and ConfigFile.Encrypt on save. Clone produces a copy with its own server list, and Equals
 * compares the flag, interval and servers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Valmebex.Utilities;
using System.Xml;

namespace Valmebex.Communications.FTP
{
    /// <summary>
    /// Ftp Settings object. Holds a list of ftp client settings.
    /// </summary>
    public class FtpSettings
    {
        private List<ConnectionSettings> m_ClientSettings = new List<ConnectionSettings>();

        /// <summary>
        /// These defaults apply until Load reads a value: disabled, 15 minutes between checks, and
        /// the "Details" view.
        /// </summary>
        private TimeSpan m_tsCheckInterval = new TimeSpan(0, 15, 0);
        private bool m_blnIsEnabled = false;
        private object lockIO = new object();
        private string m_strView = "Details";

        public string View { get { return m_strView; } set { m_strView = value; } }
        public List<ConnectionSettings> ClientSettings
        {
            get 
            { 
                // The lock guards only the read or swap of the list reference. Callers get the
                // live list and use it without the lock.
                lock (lockIO)
                {
                    return m_ClientSettings; 
                }
            }
            set 
            { 
                lock(lockIO)
                {
                    m_ClientSettings = value; 
                }
            }
        }
        public bool IsEnabled { get { return m_blnIsEnabled; } set { m_blnIsEnabled = value; } }
        public TimeSpan Interval { get { return m_tsCheckInterval; } set { m_tsCheckInterval = value; } }

        public FtpSettings()
        {
            Load();
        }

        public FtpSettings(TimeSpan interval, bool isEnabled)
        {
            m_blnIsEnabled = isEnabled;
            m_tsCheckInterval = interval;
        }

        public void Load()
        {
            lock (lockIO)
            {
                // The list is emptied first, so Load replaces the servers rather than adding to
                // them.
                m_ClientSettings.Clear();

                ConfigFile config = new ConfigFile();

                m_blnIsEnabled = config.GetBoolean("FTP", "Enabled", m_blnIsEnabled);
                m_tsCheckInterval = config.GetTime("FTP", "Interval", m_tsCheckInterval);
                m_strView = config.GetString("FTP", "View", m_strView);

                XmlNodeList list = config.GetXMLChildNodes("FTP");
                if (list != null)
                {
                    foreach (XmlElement nodeElement in list)
                    {
                        // Address, Username and Password are required. If one is absent,
                        // GetNamedItem returns null, reading Value throws, and the load is
                        // aborted.
                        string nodeServerPath = nodeElement.Attributes.GetNamedItem("Address").Value;
                        string nodeHttpPath = @"http://localhost/ftp";
                        string nodeUsername = nodeElement.Attributes.GetNamedItem("Username").Value;
                        string nodePassword = ConfigFile.Decrypt(nodeElement.Attributes.GetNamedItem("Password").Value);
                        // These are the defaults for the optional attributes read below, and they
                        // are kept when an attribute is absent.
                        int nChildren = 0;
                        int nChildID = 0;
                        bool blnIsParent = true;
                        bool blnUseHttp = false;
                        bool useActiveFTP = false;
                        int activePort = 1;

                        XmlNode node = nodeElement.Attributes.GetNamedItem("UseActiveMode");
                        if (node != null)
                            bool.TryParse(node.Value, out useActiveFTP);
                        node = nodeElement.Attributes.GetNamedItem("ActiveModePort");
                        if (node != null)
                            int.TryParse(node.Value, out activePort);

                        node = nodeElement.Attributes.GetNamedItem("NumberOfChildren");
                        if (node != null)
                            int.TryParse(node.Value, out nChildren);
                        node = nodeElement.Attributes.GetNamedItem("ChildID");
                        if (node != null)
                            int.TryParse(node.Value, out nChildID);
                        node = nodeElement.Attributes.GetNamedItem("IsParent");
                        if (node != null)
                            bool.TryParse(node.Value, out blnIsParent);
                        node = nodeElement.Attributes.GetNamedItem("UseHttp");
                        if (node != null)
                            bool.TryParse(node.Value, out blnUseHttp);
                        node = nodeElement.Attributes.GetNamedItem("HttpAddress");
                        if (node != null)
                            nodeHttpPath = node.Value;

                        // new Uri throws UriFormatException if HttpAddress is not an absolute URI.
                        ConnectionSettings cs = new ConnectionSettings(nodeServerPath, new Uri(nodeHttpPath), new NetworkCredential(nodeUsername, nodePassword))
                        {UseActiveMode = useActiveFTP, ActiveModePort = activePort, ChildID=nChildID, IsParent=blnIsParent,NumberOfChildren=nChildren,UseHttp=blnUseHttp};
                        m_ClientSettings.Add(cs);
                    }
                }
            }
        }

        public bool Save()
        {
            lock (lockIO)
            {
                bool success = true;
                try
                {
                    ConfigFile config = new ConfigFile();
                    XmlElement parent = config.CreateElement("FTP");
                    // RemoveAll clears the element's attributes and child nodes, so the saved
                    // section holds only the current servers.
                    parent.RemoveAll();
                    foreach (var cs in m_ClientSettings)
                    {
                        XmlElement childNode = parent.OwnerDocument.CreateElement("Server");
                        childNode.SetAttribute("Address", cs.ServerName);
                        childNode.SetAttribute("Username", cs.Credentials.UserName);
                        // Encrypt here pairs with Decrypt in Load, so the password round-trips
                        // between Save and Load.
                        childNode.SetAttribute("Password", ConfigFile.Encrypt(cs.Credentials.Password));
                        childNode.SetAttribute("UseActiveMode", cs.UseActiveMode.ToString());
                        childNode.SetAttribute("ActiveModePort", cs.ActiveModePort.ToString());
                        if (cs is ConnectionSettings)
                        {
                            childNode.SetAttribute("ChildID", cs.ChildID.ToString());
                            childNode.SetAttribute("IsParent", cs.IsParent.ToString());
                            childNode.SetAttribute("NumberOfChildren", cs.NumberOfChildren.ToString());
                            childNode.SetAttribute("UseHttp", cs.UseHttp.ToString());
                            childNode.SetAttribute("HttpAddress", cs.HttpUri.ToString());
                        }
                        parent.AppendChild(childNode);
                    }
                    config.SetXMLElement(parent);
                    config.SetTime("FTP", "Interval", m_tsCheckInterval);
                    config.SetBoolean("FTP", "Enabled", m_blnIsEnabled);
                    config.SetString("FTP", "View", m_strView);
                }
                catch 
                {
                    success = false;
                }
                return success;
            }
        }

        public FtpSettings Clone()
        {
            // MemberwiseClone copies the flag, interval, view and lock reference. The server list
            // is then replaced with a new list of cloned entries.
            FtpSettings fs = this.MemberwiseClone() as FtpSettings;
            fs.ClientSettings = this.ClientSettings.ConvertAll<ConnectionSettings>(p => p.Clone());
            return fs;
        }

        public override bool Equals(object obj)
        {
            FtpSettings other = (FtpSettings)obj;
            bool isEqual = true;

            if (this.IsEnabled != other.IsEnabled)
                isEqual = false;
            if (this.Interval != other.Interval)
                isEqual = false;
            // View takes no part in the comparison. Counts must match before the
            // element-by-element check runs.
            if (this.ClientSettings.Count != other.ClientSettings.Count)
                isEqual = false;
            if (isEqual)
                isEqual = other.ClientSettings.SequenceEqual(this.ClientSettings, new ConnectionSettingsComparer());

            return isEqual;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
