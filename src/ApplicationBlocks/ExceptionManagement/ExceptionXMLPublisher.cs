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
            // A null settings collection falls back to the default folder; a collection without a
            // "fileName" key gives a null folder.
            if (ConfigSettings != null)
                folder = ConfigSettings["fileName"];
            else
                //Set the default
                folder = @"C:\ErrorLog";

            StreamWriter theWriter;

            // The file name has one-second resolution, so two reports within the same second share
            // a name and FileMode.Create overwrites the earlier one. The folder must already
            // exist.
            using (FileStream fileStream = File.Open((folder + "\\" + System.DateTime.Now.ToString("ddMMyyyyHHmmss") + ".xml"), FileMode.Create, FileAccess.ReadWrite))
            using (theWriter = new StreamWriter(fileStream))
            {
                theWriter.Write(ExceptionInfo.OuterXml);
            }
		}
	}
}
