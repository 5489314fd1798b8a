/*
 * Resolves the mail queue folders from appSettings and reads the list of SMTP servers from a
 * servers.xml file beside the application's executable. ReadServers loads that XML once into a
 * static DataSet and returns the same instance on later calls. GetServers turns the first table
 * into ServiceMailServer objects, or returns one built-in default server when the file is absent.
 */
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Windows;
using System.Web;

using System.Configuration;

namespace JALMENIA.ApplicationStandard.Util.Mail
{    
    public class ServiceMailContainer
    {
        private static DataSet Servers = null;

        /// <summary>
        /// Appends a backslash so callers can add file and subfolder names directly. It throws if
        /// the MailContainer setting is missing.
        /// </summary>
        public static string Container()
        {
            return ConfigurationManager.AppSettings["MailContainer"].ToString() + "\\";
        }
        public static string ContainerOnline()
        {
            return ConfigurationManager.AppSettings["MailContainerOnline"].ToString();
        }
        public static string ContainerAttachment()
        {
            return ConfigurationManager.AppSettings["MailContainerAttachment"].ToString();
        }

        public static DataSet ReadServers()
        {
            DataSet dataSetServerMail = null;

            string xmlServerMail = System.Windows.Forms.Application.StartupPath + "\\servers.xml";

            // A missing file is not cached, so it is checked again on each call. Once the file is
            // loaded, later edits to it are not seen.
            if (!File.Exists(xmlServerMail))
                return null;
            else
            {
                if (Servers == null)
                {
                    dataSetServerMail = new DataSet();
                    dataSetServerMail.ReadXml(xmlServerMail);

                    Servers = dataSetServerMail;
                }

                return Servers;
            }
        }
        public static List<ServiceMailServer> GetServers()
        {
            ServiceMailServer serviceMailServer; 

            List<ServiceMailServer> result=new List<ServiceMailServer>();

            DataSet dataSetServerMail=ServiceMailContainer.ReadServers();

            if (dataSetServerMail != null)
            {
                // Only the first table is read. Each row needs host, port, fromMail, fromName,
                // user and password columns, and port must parse as an integer.
                foreach (DataRow dataRow in dataSetServerMail.Tables[0].Rows)
                {
                    serviceMailServer=new ServiceMailServer();

                    serviceMailServer.Host=dataRow["host"].ToString();
                    serviceMailServer.Port= int.Parse(dataRow["port"].ToString());
                    serviceMailServer.FromMail = dataRow["fromMail"].ToString();
                    serviceMailServer.FromName = dataRow["fromName"].ToString();
                    serviceMailServer.User = dataRow["user"].ToString();
                    serviceMailServer.Password = dataRow["password"].ToString();

                    result.Add(serviceMailServer);
                }
                
            }
            else
            {
                // Without servers.xml, a single server fixed in code is used.
                serviceMailServer = new ServiceMailServer();

                serviceMailServer.Host = "smtp.mailhost.example";
                serviceMailServer.Port = 25;
                serviceMailServer.FromMail = "noreply@mailhost.example";
                serviceMailServer.FromName = "Mailhost - não responda";
                serviceMailServer.User = "noreply=mailhost.example";
                serviceMailServer.Password = "YOUR_SMTP_PASSWORD";

                result.Add(serviceMailServer);
            }

            return result;

        }

    }
}
