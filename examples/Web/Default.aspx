<%@ Page Language="C#" ContentType="text/plain" %>
<%@ Import Namespace="JALMENIA.ApplicationStandard.Util.Web.Modules" %>
Path: <%= Request.Path %>
Query: <%= Request.QueryString %>
Body: <%= Request.InputStream.Length %>
<% if (Request.QueryString["progress"] != null) { %>
TotalSize: <%= Upload.GetTotalSize(Request.QueryString["progress"]) %>
CurrentSize: <%= Upload.GetCurrentSize(Request.QueryString["progress"]) %>
<% } %>
