/*
 * Renders a LocalReport to PDF, Excel or an image, writes the bytes straight into the HTTP
 * response and ends it. Each branch follows the same steps: render with zero-margin device
 * settings, clear the response content, set a content type, optionally add an attachment header,
 * replace the content type with the MIME type the renderer returned, write the bytes and end the
 * response.
 */
using System;
using Microsoft.Reporting.WebForms;
using System.Web;


namespace JALMENIA.ApplicationStandard.Util.Report
{
    /// <summary>
    /// Summary description for ReportViewerHelper
    /// </summary>
    public class ReportViewerHelper
    {

        /// <summary>
        /// Prepares the report to various formats.
        /// </summary>
        public static void RenderTo(LocalReport reportViewer, ExportType exportType, HttpContext context, bool downloadAttachment)
        {
            Byte[] bytes = null;
            String mimeType = null;
            String encoding = null;
            String extension = null;
            String[] streamIds;
            Warning[] warnings;
            // Device settings passed to Render that set all four page margins to zero inches.
            String deviceInfo = "<DeviceInfo>" +
                                "<MarginBottom>0in</MarginBottom>" +
                                "<MarginLeft>0in</MarginLeft>" +
                                "<MarginRight>0in</MarginRight>" +
                                "<MarginTop>0in</MarginTop>" +
                                "</DeviceInfo>";
            if (exportType == ExportType.PDFType)
            {
                bytes = reportViewer.Render("PDF", deviceInfo, out mimeType, out encoding, out extension, out streamIds, out warnings); 
                context.Response.ClearContent();
                context.Response.ContentType = "application/pdf";

                // When downloadAttachment is true, the browser is told to save the file as
                // ReportViewer with the extension that Render reported.
                if (downloadAttachment) 
                    context.Response.AddHeader("Content-disposition", "attachment; filename=ReportViewer." + extension);

                // Overwrites the fixed content type set above with the MIME type that Render
                // reported.
                context.Response.ContentType = mimeType;
                context.Response.BinaryWrite(bytes);
                // Response.End aborts the rest of the request by raising ThreadAbortException, so
                // callers should not expect code after RenderTo to run.
                context.Response.End();
            }
            else if (exportType == ExportType.XLSType)
            {
                bytes = reportViewer.Render("Excel", deviceInfo, out mimeType, out encoding, out extension, out streamIds, out warnings);
                context.Response.ClearContent();
                context.Response.ContentType = "application/xls";

                if (downloadAttachment)
                    context.Response.AddHeader("Content-disposition", "attachment; filename=ReportViewer." + extension);

                context.Response.ContentType = mimeType;
                context.Response.BinaryWrite(bytes);
                context.Response.End();
            }
            else 
            {

                // Any export type other than PDF or XLS falls through to an image render, whose
                // device settings also request JPEG output.
                deviceInfo = "<DeviceInfo><OutputFormat>JPEG</OutputFormat>" +
                             "<MarginBottom>0in</MarginBottom>" +
                             "<MarginLeft>0in</MarginLeft>" +
                             "<MarginRight>0in</MarginRight>" +
                             "<MarginTop>0in</MarginTop>" +
                             "</DeviceInfo>";

                bytes = reportViewer.Render("Image", deviceInfo, out mimeType, out encoding, out extension, out streamIds, out warnings);
                context.Response.ClearContent();
                context.Response.ContentType = "application/image";

                if (downloadAttachment)
                    context.Response.AddHeader("Content-disposition", "attachment; filename=ReportViewer." + extension);

                context.Response.ContentType = mimeType;
                context.Response.BinaryWrite(bytes);
                context.Response.End();
            }
        }

    }
}
