<%@ Page Language="C#" Inherits="JALMENIA.ApplicationStandard.Tests.ReportPage" %>
