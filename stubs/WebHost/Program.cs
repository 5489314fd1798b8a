// Stand-in for xsp4, Mono's ASP.NET web server: Debian's mono-xsp4 (4.2) does not start on Mono 6.8 (its
// TLS code needs types that Mono.Security no longer has). It runs a site through ASP.NET itself
// (System.Web.Hosting) and serves it over HTTP with HttpListener, without TLS.
//   mono WebHost.exe <port> <site folder>
// It listens on 127.0.0.1:<port> and stops when its standard input ends.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace JALMENIA.ApplicationStandard.Stubs.WebHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Takes the port and the site folder as plain positional arguments, args[0] and
            // args[1], where xsp4 takes them as --port and --root options; with fewer than two
            // arguments this stub throws before it starts anything.
            string site = Path.GetFullPath(args[1]);
            // ASP.NET loads the host into the site's application domain from the site's bin folder.
            File.Copy(typeof(Program).Assembly.Location, Path.Combine(site, "bin", "WebHost.exe"), true);
            Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", site);
            host.Listen(int.Parse(args[0]));
            Console.WriteLine("WebHost listening on http://127.0.0.1:{0}/, site {1}", args[0], site);
            // Blocks until standard input reaches end of stream, not until the Return key that
            // stops xsp4, so on a console a line break alone does not stop it; the acceptor thread
            // is a background thread and ends with the process.
            Console.In.ReadToEnd();
        }
    }

    /// <summary>
    /// Lives in the site's application domain and hands each request to HttpRuntime.
    /// </summary>
    public class Host : MarshalByRefObject
    {
        public void Listen(int port)
        {
            Directory.SetCurrentDirectory(HttpRuntime.AppDomainAppPath);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Thread acceptor = new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(state => HttpRuntime.ProcessRequest(new ListenerWorkerRequest(context)));
                }
            });
            acceptor.IsBackground = true;
            acceptor.Start();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>
    /// One HttpListener request as ASP.NET sees it; the entity body is read as it arrives.
    /// </summary>
    public class ListenerWorkerRequest : HttpWorkerRequest
    {
        private readonly HttpListenerContext _context;

        public ListenerWorkerRequest(HttpListenerContext context)
        {
            _context = context;
        }

        public override string GetUriPath() { return _context.Request.Url.AbsolutePath; }

        public override string GetQueryString() { return _context.Request.Url.Query.TrimStart('?'); }

        public override string GetRawUrl() { return _context.Request.RawUrl; }

        public override string GetHttpVerbName() { return _context.Request.HttpMethod; }

        public override string GetHttpVersion() { return "HTTP/" + _context.Request.ProtocolVersion; }

        public override string GetRemoteAddress() { return _context.Request.RemoteEndPoint.Address.ToString(); }

        public override int GetRemotePort() { return _context.Request.RemoteEndPoint.Port; }

        public override string GetLocalAddress() { return _context.Request.LocalEndPoint.Address.ToString(); }

        public override int GetLocalPort() { return _context.Request.LocalEndPoint.Port; }

        public override string GetServerName() { return _context.Request.Url.Host; }

        public override string GetAppPath() { return HttpRuntime.AppDomainAppVirtualPath; }

        public override string GetAppPathTranslated() { return HttpRuntime.AppDomainAppPath; }

        public override string GetFilePath() { return GetUriPath(); }

        public override string GetFilePathTranslated() { return MapPath(GetFilePath()); }

        public override string GetPathInfo() { return ""; }

        public override string MapPath(string virtualPath)
        {
            return Path.Combine(HttpRuntime.AppDomainAppPath, virtualPath.TrimStart('/', '~').Replace('/', Path.DirectorySeparatorChar));
        }

        public override string GetKnownRequestHeader(int index)
        {
            return _context.Request.Headers[GetKnownRequestHeaderName(index)];
        }

        public override string GetUnknownRequestHeader(string name)
        {
            return _context.Request.Headers[name];
        }

        public override byte[] GetPreloadedEntityBody() { return new byte[0]; }

        public override bool IsEntireEntityBodyIsPreloaded() { return false; }

        public override int ReadEntityBody(byte[] buffer, int size)
        {
            return _context.Request.InputStream.Read(buffer, 0, size);
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            _context.Response.StatusCode = statusCode;
            _context.Response.StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase))
                _context.Response.ContentLength64 = long.Parse(value);
            else if (!string.Equals(name, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase) && !string.Equals(name, "Connection", StringComparison.OrdinalIgnoreCase))
                _context.Response.AppendHeader(name, value);
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            _context.Response.OutputStream.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream file = File.OpenRead(filename))
            {
                file.Position = offset;
                byte[] data = new byte[length];
                SendResponseFromMemory(data, file.Read(data, 0, data.Length));
            }
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            throw new NotSupportedException();
        }

        public override void FlushResponse(bool finalFlush)
        {
            _context.Response.OutputStream.Flush();
        }

        public override void EndOfRequest()
        {
            _context.Response.Close();
        }
    }
}
