/*
 * Sets, drops and reads cookies through the current HTTP context, writing to the outgoing response
 * and reading from the incoming request.
 */
using System.Web;

namespace JALMENIA.ApplicationStandard.Util.Web
{
    public class Cookie
    {
        public static HttpCookie Create(string name, string value)
        {
            HttpCookie cookie = new HttpCookie(name, value);
            cookie.Path = "/";
            // Removing any same-named cookie already queued on the response first leaves only this
            // one to be sent.
            Delete(name);
            HttpContext.Current.Response.Cookies.Add(cookie);
            return cookie;
        }

        public static void Delete(string name)
        {
            HttpContext.Current.Response.Cookies.Remove(name);
        }

        public static string Read(string name)
        {
            HttpCookie cookie = HttpContext.Current.Request.Cookies[name];
            if (cookie == null)
            {
                // A missing cookie reads as an empty string, the same as an empty value.
                return "";
            }
            else
            {
                return cookie.Value;
            }
        }
    }
}
