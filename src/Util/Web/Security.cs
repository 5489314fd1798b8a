/*
 * HTML-encodes text with the current request's server utility and can then turn line feeds into
 * <br /> and double spaces into a non-breaking pair.
 */
using System;

namespace JALMENIA.ApplicationStandard.Util.Web
{
    public class Security
    {
        public string HtmlEncode(string text, bool enableEnter, bool enableDoubleSpace)
        {
            string content = System.Web.HttpContext.Current.Server.HtmlEncode(text);
            if (enableEnter)
                content = content.Replace("\n", "<br />");
            if (enableDoubleSpace)
                content = content.Replace("  ", "&nbsp; ");

            return content;
        }
    }
}
