using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Valmebex.Utilities
{
    /// <summary>
    /// The application's settings: Config.xml in its base directory. A section is an element
    /// under the root and a value is an attribute of its section.
    /// </summary>
    public class ConfigFile
    {
        private XmlDocument m_Document = new XmlDocument();
        private string m_strPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.xml");

        /// <summary>
        /// A missing file gives an empty "Configuration" root, and nothing is written until a
        /// setter runs. A malformed file makes Load throw.
        /// </summary>
        public ConfigFile()
        {
            if (File.Exists(m_strPath))
                m_Document.Load(m_strPath);
            else
                m_Document.AppendChild(m_Document.CreateElement("Configuration"));
        }

        #region Values

        public bool GetBoolean(string a_strSection, string a_strKey, bool a_blnDefault)
        {
            bool value;
            // A missing or unparsable value gives the default. bool.TryParse reads the
            // "True"/"False" written by SetBoolean, ignoring case.
            return bool.TryParse(GetString(a_strSection, a_strKey, null), out value) ? value : a_blnDefault;
        }

        public TimeSpan GetTime(string a_strSection, string a_strKey, TimeSpan a_tsDefault)
        {
            TimeSpan value;
            // SetTime writes TimeSpan.ToString, for example "00:15:00" for 15 minutes, which
            // TryParse reads back.
            return TimeSpan.TryParse(GetString(a_strSection, a_strKey, null), out value) ? value : a_tsDefault;
        }

        public string GetString(string a_strSection, string a_strKey, string a_strDefault)
        {
            // The indexer finds only the first direct child of the root with that name.
            XmlElement section = m_Document.DocumentElement[a_strSection];
            return section != null && section.HasAttribute(a_strKey) ? section.GetAttribute(a_strKey) : a_strDefault;
        }

        public void SetBoolean(string a_strSection, string a_strKey, bool a_blnValue)
        {
            SetString(a_strSection, a_strKey, a_blnValue.ToString());
        }

        public void SetTime(string a_strSection, string a_strKey, TimeSpan a_tsValue)
        {
            SetString(a_strSection, a_strKey, a_tsValue.ToString());
        }

        /// <summary>
        /// Each call saves the whole file immediately.
        /// </summary>
        public void SetString(string a_strSection, string a_strKey, string a_strValue)
        {
            XmlElement section = CreateElement(a_strSection);
            section.SetAttribute(a_strKey, a_strValue);
            SetXMLElement(section);
        }

        #endregion

        #region Sections

        /// <summary>
        /// The child nodes of a section, or null when there is no such section.
        /// </summary>
        public XmlNodeList GetXMLChildNodes(string a_strSection)
        {
            XmlElement section = m_Document.DocumentElement[a_strSection];
            return section == null ? null : section.ChildNodes;
        }

        /// <summary>
        /// The section's element, or a new one of this document.
        /// </summary>
        public XmlElement CreateElement(string a_strSection)
        {
            // A new element stays detached until SetXMLElement adds it.
            return m_Document.DocumentElement[a_strSection] ?? m_Document.CreateElement(a_strSection);
        }

        /// <summary>
        /// Puts the element under the root in place of its namesake, and saves the file.
        /// </summary>
        public void SetXMLElement(XmlElement a_Element)
        {
            XmlElement existing = m_Document.DocumentElement[a_Element.Name];
            if (existing == null)
                m_Document.DocumentElement.AppendChild(a_Element);
            else if (existing != a_Element)
                m_Document.DocumentElement.ReplaceChild(a_Element, existing);
            m_Document.Save(m_strPath);
        }

        #endregion

        #region Encryption

        /// <summary>
        /// Encrypts with the current user's data protection key, as Base64.
        /// </summary>
        public static string Encrypt(string a_strText)
        {
            // Null and empty both become an empty string, and Decrypt maps empty back to empty, so
            // an empty password round-trips without the data protection call.
            if (string.IsNullOrEmpty(a_strText))
                return string.Empty;
            byte[] bytes = Encoding.UTF8.GetBytes(a_strText);
            return Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
        }

        public static string Decrypt(string a_strText)
        {
            if (string.IsNullOrEmpty(a_strText))
                return string.Empty;
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(a_strText), null, DataProtectionScope.CurrentUser));
        }

        #endregion
    }
}
