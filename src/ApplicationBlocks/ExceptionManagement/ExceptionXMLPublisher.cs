using System;
using System.Xml;
using System.Collections.Specialized;
using System.Web;
using System.IO;

namespace JALMENIA.ApplicationStandard.ApplicationBlocks.ExceptionManagement
{
	/// <summary>
	/// Publisher to log ExceptionInfo (in xmlFormat) to a time-stamped xml file
	/// in the folder given by the "fileName" setting
	/// </summary>
	public class ExceptionXMLPublisher:IExceptionXmlPublisher
	{	
		void IExceptionXmlPublisher.Publish(XmlDocument ExceptionInfo,NameValueCollection ConfigSettings)
		{
            string folder;
            // A null settings collection, or one without a "fileName" key, falls back to the
            // default folder.
            if (ConfigSettings != null && ConfigSettings["fileName"] != null)
                folder = ConfigSettings["fileName"];
            else
                //Set the default
                folder = @"C:\ErrorLog";

            StreamWriter theWriter;

            // The file name starts with the time stamp and ends with a unique suffix, so two reports
            // within the same second each get a file of their own. The folder must already exist.
            using (FileStream fileStream = File.Open((folder + "\\" + System.DateTime.Now.ToString("ddMMyyyyHHmmss") + "_" + Guid.NewGuid().ToString("N") + ".xml"), FileMode.CreateNew, FileAccess.ReadWrite))
            using (theWriter = new StreamWriter(fileStream))
            {
                theWriter.Write(ExceptionInfo.OuterXml);
            }
		}
	}
}
