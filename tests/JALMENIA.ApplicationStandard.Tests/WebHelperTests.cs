/*
 * Exercises the web helpers inside a hosted ASP.NET request: cookies, HTML encoding, URL editing,
 * SmartList persistence, DropDownList selection and report rendering. Tests that need only
 * HttpContext run a delegate through AspNetHost.Instance.Run. The ViewState and report tests
 * request the two page classes declared here and read the object array the host returns, whose
 * slots 0, 1 and 2 the assertions treat as content type, content disposition and body bytes.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using JALMENIA.ApplicationStandard.Util.Collections;
using JALMENIA.ApplicationStandard.Util.Report;
using JALMENIA.ApplicationStandard.Util.Web;
using Microsoft.Reporting.WebForms;
using Xunit;

namespace JALMENIA.ApplicationStandard.Tests
{
    /// <summary>Pages\Report.aspx: RenderTo with ?type= and ?download=1.</summary>
    public class ReportPage : Page
    {
        protected override void OnLoad(EventArgs e)
        {
            // Enum.Parse turns ?type= into an ExportType and throws when the parameter is missing
            // or unknown; only download=1 asks for a download.
            ReportViewerHelper.RenderTo(new LocalReport(), (ExportType)Enum.Parse(typeof(ExportType), Request.QueryString["type"]), Context, Request.QueryString["download"] == "1");
            // Written after RenderTo only to show whether the response was ended; the report test
            // asserts this text never reaches the body.
            Response.Write("not ended");
        }
    }

    /// <summary>Pages\SmartList.aspx: a list kept in the page's ViewState.</summary>
    public class SmartListPage : Page
    {
        protected override void OnLoad(EventArgs e)
        {
            SmartList<string> list = new SmartList<string>();
            list.Add("a");
            list.Add("b");
            list.RemoveAt(0);
            // A second, new list reads the same ViewState entry as the first, so after adding a
            // and b and removing index 0 it writes b.
            Response.Write(string.Join(",", new SmartList<string>().Items));
        }
    }

    public class WebHelperTests
    {
        [Fact]
        public void Cookie_CreateReadDelete()
        {
            AspNetHost.Instance.Run(() =>
            {
                Assert.Equal("/", Cookie.Create("theme", "dark").Path);
                Assert.Equal("dark", HttpContext.Current.Response.Cookies["theme"].Value);
                // The hosted request is expected to carry a seen cookie with value yes; a cookie
                // that is absent reads as an empty string.
                Assert.Equal("yes", Cookie.Read("seen"));
                Assert.Equal("", Cookie.Read("missing"));
                Cookie.Delete("theme");
                // Delete takes the cookie back out of the response, leaving none.
                Assert.Equal(0, HttpContext.Current.Response.Cookies.Count);
            });
        }

        [Fact]
        public void HtmlEncode_WithAndWithoutEnterAndDoubleSpace()
        {
            AspNetHost.Instance.Run(() =>
            {
                // With both flags set, the newline becomes <br /> and the double space becomes
                // &nbsp; followed by one space; with both clear, only the angle brackets are
                // encoded.
                Assert.Equal("&lt;b&gt;<br />&nbsp; x", new Security().HtmlEncode("<b>\n  x", true, true));
                Assert.Equal("&lt;b&gt;\n  x", new Security().HtmlEncode("<b>\n  x", false, false));
            });
        }

        [Fact]
        public void Url_ChangesQuerystringFieldAndNamesPageAndCompleteUrl()
        {
            AspNetHost.Instance.Run(() =>
            {
                URL url = new URL();
                Assert.Equal("/shop/cart.aspx?a=1&b=9", url.ChangeQuerystringField("/shop/cart.aspx?a=1&b=2", "b", "9"));
                Assert.Equal("/shop/cart.aspx?a=1&c=3", url.ChangeQuerystringField("/shop/cart.aspx?a=1", "c", "3"));
                // A field without = and a value that itself holds = are kept as they are, while
                // only Page changes from 2 to 3.
                Assert.Equal("/shop/cart.aspx?flag&q=a=b&Page=3", url.ChangeQuerystringField("/shop/cart.aspx?flag&q=a=b&Page=2", "Page", "3"));
                Assert.Equal("list.aspx", url.GetPagename("/shop/list.aspx?page=2"));
                // Without an argument the name comes from the current request's path.
                Assert.Equal("cart.aspx", url.GetPagename());
                Assert.Equal("http://shop.example/shop/list.aspx", url.GetCompleteUrl("/shop/list.aspx"));
            });
        }

        [Fact]
        public void SmartList_KeepsItemsInSessionAndCacheByPageOrNot()
        {
            AspNetHost.Instance.Run(() =>
            {
                foreach (SmartList<int>.EPersistMode mode in new[] { SmartList<int>.EPersistMode.SESSION, SmartList<int>.EPersistMode.CACHE })
                {
                    SmartList<int> list = new SmartList<int>(mode);
                    list.Add(1);
                    list.Add(2);
                    list.RemoveAt(0);
                    // Passing false as the second argument, or a different name as the third,
                    // gives each list storage of its own, so the three lists checked below see 2,
                    // 7 and 5 without mixing.
                    new SmartList<int>(mode, false).Add(7);
                    new SmartList<int>(mode, true, "other").Add(5);

                    Assert.Equal(new[] { 2 }, new SmartList<int>(mode).Items);
                    Assert.Equal(new[] { 7 }, new SmartList<int>(mode, false).Items);
                    Assert.Equal(new[] { 5 }, new SmartList<int>(mode, true, "other").Items);
                }
            });
        }

        [Fact]
        public void SmartList_KeepsItemsInViewStateOfTheCurrentPage()
        {
            Assert.Equal("b", Encoding.UTF8.GetString((byte[])AspNetHost.Instance.Request("SmartList.aspx", "")[2]));
        }

        [Fact]
        public void DropDownList_SelectItemByValueOrTextElseThrows()
        {
            System.Web.UI.WebControls.DropDownList list = new System.Web.UI.WebControls.DropDownList();
            list.Items.Add(new ListItem("One", "1"));
            list.Items.Add(new ListItem("Two", "2"));
            Util.Web.Controls.DropDownList helper = new Util.Web.Controls.DropDownList();

            helper.SelectItem(ref list, "2");
            Assert.Equal(1, list.SelectedIndex);
            // 'T' matches by text instead of by value, and an unknown mode character makes
            // SelectItem throw.
            helper.SelectItem(ref list, "One", 'T');
            Assert.Equal(0, list.SelectedIndex);
            Assert.Throws<Exception>(() => helper.SelectItem(ref list, "One", 'X'));
        }

        [Theory]
        [InlineData("PDFType", "1", "PDF<DeviceInfo>", "application/pdf", "attachment; filename=ReportViewer.pdf")]
        [InlineData("XLSType", "1", "Excel<DeviceInfo>", "application/vnd.ms-excel", "attachment; filename=ReportViewer.xls")]
        [InlineData("ImageType", "1", "Image<DeviceInfo><OutputFormat>JPEG</OutputFormat>", "image/jpeg", "attachment; filename=ReportViewer.jpeg")]
        [InlineData("PDFType", "0", "PDF<DeviceInfo>", "application/pdf", null)]
        public void RenderTo_WritesRenderedBytesAndTypeThenEnds(string type, string download, string bytesStart, string contentType, string disposition)
        {
            object[] response = AspNetHost.Instance.Request("Report.aspx", "type=" + type + "&download=" + download);

            Assert.Equal(contentType, response[0]);
            // With download=0 no Content-Disposition is set; with 1 it names ReportViewer with the
            // format's extension.
            Assert.Equal(disposition, response[1]);
            Assert.StartsWith(bytesStart, Encoding.UTF8.GetString((byte[])response[2]));
            Assert.DoesNotContain("not ended", Encoding.UTF8.GetString((byte[])response[2]));
        }
    }
}
