/*
 * Enumerates three export types, numbered zero to two in declared order.
 */
using Microsoft.Reporting.WebForms;

namespace JALMENIA.ApplicationStandard.Util.Report
{
    public enum ExportType { PDFType, XLSType, ImageType };
}
