/*
 * Builds one ASP.NET application domain over a fixed folder under /tmp and lets tests run code
 * inside it. On the first read of Instance, the test output's DLLs are copied into the site's bin
 * folder and the Pages files into its root. Run executes a test with HttpContext.Current set to a
 * made-up request that has a session. Request pushes a page through HttpRuntime and returns what
 * came back. Both build their request from the private Recorder class, which always supplies the
 * same Host and Cookie headers and records the response.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;

namespace JALMENIA.ApplicationStandard.Tests
{
    /// <summary>
    /// An ASP.NET application domain over a site folder holding the test pages (Pages\) and, in bin\,
    /// the test assembly and the library.
    /// </summary>
    public class AspNetHost : MarshalByRefObject
    {
        public const string Site = "/tmp/JALMENIA.ApplicationStandard.Tests/Site";
        private static AspNetHost host;

        public static AspNetHost Instance
        {
            get
            {
                // The domain is built once per test process and reused after that; each copy
                // overwrites files from an earlier run.
                if (host == null)
                {
                    string output = AppDomain.CurrentDomain.BaseDirectory;
                    Directory.CreateDirectory(Site + "/bin");
                    foreach (string file in Directory.GetFiles(output, "*.dll"))
                        File.Copy(file, Site + "/bin/" + Path.GetFileName(file), true);
                    // GetFiles does not recurse, so only files directly in Pages are copied, and
                    // all of them land flat in the site root.
                    foreach (string file in Directory.GetFiles(Path.Combine(output, "Pages")))
                        File.Copy(file, Site + "/" + Path.GetFileName(file), true);
                    host = (AspNetHost)ApplicationHost.CreateApplicationHost(typeof(AspNetHost), "/", Site);
                }
                return host;
            }
        }

        /// <summary>
        /// A null lease gives the remoting proxy an unlimited lifetime, so a long test run does not
        /// lose the host between calls.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Runs the test in the site's domain on the context of a request for
        /// http://shop.example/cart.aspx?a=1&amp;b=2 carrying the cookie seen=yes, with a session.
        /// </summary>
        public void Run(Action test)
        {
            // This request is never processed; it only gives the context its URL, query and the
            // Recorder's fixed headers.
            HttpContext context = new HttpContext(new Recorder("cart.aspx", "a=1&b=2"));
            // The session gets a fresh GUID id, a 20-minute timeout, is marked new, uses cookies
            // and in-process mode, and is not read-only.
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer(Guid.NewGuid().ToString(),
                new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            // Set on the calling thread inside the site's domain, so code under test that reads
            // HttpContext.Current finds this context.
            HttpContext.Current = context;
            test();
        }

        /// <summary>
        /// Runs a request through ASP.NET: its Content-Type and Content-disposition headers and its body.
        /// </summary>
        public object[] Request(string page, string query)
        {
            Recorder recorder = new Recorder(page, query);
            HttpRuntime.ProcessRequest(recorder);
            // Waits up to 30 seconds for EndOfRequest; if it does not come, whatever headers and
            // body were recorded by then are still returned.
            recorder.Ended.WaitOne(30000);
            // A header that was never sent gives null. NameValueCollection compares keys
            // case-insensitively by default, so "Content-disposition" also finds
            // "Content-Disposition".
            return new object[] { recorder.Headers["Content-Type"], recorder.Headers["Content-disposition"], recorder.Body.ToArray() };
        }

        private class Recorder : SimpleWorkerRequest
        {
            public readonly MemoryStream Body = new MemoryStream();
            public readonly NameValueCollection Headers = new NameValueCollection();
            public readonly ManualResetEvent Ended = new ManualResetEvent(false);

            /// <summary>
            /// The base class's output writer is TextWriter.Null, because the body is captured by
            /// the override of SendResponseFromMemory below.
            /// </summary>
            public Recorder(string page, string query) : base(page, query, TextWriter.Null)
            {
            }

            public override string GetKnownRequestHeader(int index)
            {
                // Every request reports Host shop.example and the cookie seen=yes; every other
                // known header is null.
                return index == HeaderHost ? "shop.example" : index == HeaderCookie ? "seen=yes" : null;
            }

            public override void SendKnownResponseHeader(int index, string value)
            {
                // Known and unknown headers share one collection keyed by name; a header sent
                // twice keeps only its last value.
                Headers[GetKnownResponseHeaderName(index)] = value;
            }

            public override void SendUnknownResponseHeader(string name, string value)
            {
                Headers[name] = value;
            }

            public override void SendResponseFromMemory(byte[] data, int length)
            {
                Body.Write(data, 0, length);
            }

            public override void EndOfRequest()
            {
                Ended.Set();
            }
        }
    }
}
