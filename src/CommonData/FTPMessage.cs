namespace PrimeWorks.CommonData
{
    /// <summary>
    /// A command for one logger, uploaded into its FTP inbox.
    /// </summary>
    public class FTPMessage
    {
        public string SerialNumber { get; set; }
        public string Content { get; set; }

        public FTPMessage(string a_strSerialNumber, string a_strContent)
        {
            SerialNumber = a_strSerialNumber;
            Content = a_strContent;
        }
    }
}
