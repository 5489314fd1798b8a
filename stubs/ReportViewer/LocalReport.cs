// Stand-in for Microsoft ReportViewer's renderer (Microsoft.Reporting.WebForms.LocalReport), which no
// package registry serves. It renders no report: Render answers with bytes made from the format and
// device info it is given, and that format's MIME type and file extension.
using System.Text;
using System.Xml;

namespace Microsoft.Reporting.WebForms
{
    /// <summary>
    /// A warning raised while rendering; this stand-in never raises one.
    /// </summary>
    public sealed class Warning
    {
    }

    /// <summary>
    /// A report processed and rendered locally.
    /// </summary>
    public class LocalReport
    {
        /// <summary>
        /// Renders to "PDF", "Excel" or "Image" (device info OutputFormat, TIFF when absent).
        /// </summary>
        public byte[] Render(string format, string deviceInfo, out string mimeType, out string encoding,
            out string fileNameExtension, out string[] streams, out Warning[] warnings)
        {
            switch (format)
            {
                case "PDF":
                    mimeType = "application/pdf";
                    fileNameExtension = "pdf";
                    break;
                case "Excel":
                    mimeType = "application/vnd.ms-excel";
                    fileNameExtension = "xls";
                    break;
                case "Image":
                    XmlDocument document = new XmlDocument();
                    document.LoadXml(deviceInfo);
                    XmlNode outputFormat = document.SelectSingleNode("/DeviceInfo/OutputFormat");
                    fileNameExtension = outputFormat == null ? "tiff" : outputFormat.InnerText.ToLowerInvariant();
                    mimeType = "image/" + fileNameExtension;
                    break;
                default:
                    throw new System.ArgumentException("Rendering format not supported: " + format, "format");
            }

            encoding = null;
            streams = new string[0];
            warnings = new Warning[0];
            return Encoding.UTF8.GetBytes(format + deviceInfo);
        }
    }
}
