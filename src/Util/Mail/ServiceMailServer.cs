/*
 * Holds the settings of one SMTP server (host, port, sender address and display name, and optional
 * credentials). ServiceMailContainer fills it from servers.xml, and ServiceMailControl.Send
 * applies it to SmtpClient and the From address.
 */
namespace JALMENIA.ApplicationStandard.Util.Mail
{
    public class ServiceMailServer
    {
        private string _host;
        private int _port;
        private string _fromMail;
        private string _fromName;
        private string _user;
        private string _password;

        #region Server

        public string Host
        {
            get { return _host; }
            set { _host = value; }
        }
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }
        public string FromMail
        {
            get { return _fromMail; }
            set { _fromMail = value; }
        }
        public string FromName
        {
            get { return _fromName; }
            set { _fromName = value; }
        }
        #endregion

        /// <summary>
        /// Used as network credentials only when both User and Password are non-empty.
        /// </summary>
        public string User
        {
            get { return _user; }
            set { _user = value; }
        }
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }        
    }
}
