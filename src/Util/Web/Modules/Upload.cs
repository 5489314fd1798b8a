using System;
using System.Web;
using System.Configuration;
using System.Reflection;
using System.Xml;
using System.IO;
using System.Threading;

using System.Web.Hosting;
using System.Web.Configuration;

namespace JALMENIA.ApplicationStandard.Util.Web.Modules
{
    /// <summary>
    /// Serves as both the HTTP module and the handler of the UploadModuleManagement section; Create
    /// keeps the settings in application state, where the request handlers read them.
    /// </summary>
    public sealed class Upload : IHttpModule, IConfigurationSectionHandler
    {
        // Definimos los valores por defecto de configuración del módulo.
        private const string configSection = "UploadModuleManagement";
        private const string bufferSizeKey = "uploadBufferSize";
        private const string pagesKey = "uploadPages";

        // Definimos variables.
        private string uploadKey;
        private string contentLengthKey;
        private ReaderWriterLock rwl;

        // Implementación de la interfaz IHttpModule.
        public void Dispose() { }

        private object TotalSize
        {
            set
            {
                // Waits up to one second; a timeout throws ApplicationException before the try is
                // entered, so no release is attempted.
                rwl.AcquireWriterLock(1000);
                try
                {
                    // Si el valor es null eliminamos el objeto de la aplicación.
                    if (value == null)
                        HttpContext.Current.Application.Remove(contentLengthKey);
                    HttpContext.Current.Application[contentLengthKey] = value;
                }
                finally
                {
                    rwl.ReleaseWriterLock();
                }
            }
        }

        /// <summary>
        /// Reads the size stored under the guid plus "uploadlength", the same key
        /// context_BeginRequest builds from the guid query value; null when that upload is not
        /// tracked.
        /// </summary>
        public static object GetTotalSize(string guid)
        {
            ReaderWriterLock rwl = new ReaderWriterLock();
            try
            {
                rwl.AcquireReaderLock(1000);
                return HttpContext.Current.Application[guid + "uploadlength"];
            }
            finally
            {
                rwl.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Reads the bytes received so far under the guid plus "uploadprogress", which
        /// context_BeginRequest updates before each chunk.
        /// </summary>
        public static object GetCurrentSize(string guid)
        {
            ReaderWriterLock rwl = new ReaderWriterLock();
            try
            {
                rwl.AcquireReaderLock(1000);
                return HttpContext.Current.Application[guid + "uploadprogress"];
            }
            finally
            {
                rwl.ReleaseReaderLock();
            }
        }

        private object CurrentSize
        {
            set
            {
                rwl.AcquireWriterLock(1000);
                try
                {
                    if (value == null)
                        HttpContext.Current.Application.Remove(uploadKey);
                    HttpContext.Current.Application[uploadKey] = value;
                }
                finally
                {
                    rwl.ReleaseWriterLock();
                }
            }
        }

        // Implementación de la interfaz IConfigurationSectionHandler.
        public object Create(object parent, object configContext, System.Xml.XmlNode section)
        {
            
            // When the section exists both attributes are required: a missing one throws
            // NullReferenceException, and a non-numeric bufferSize throws FormatException.
            if (section != null)
            {
                // If a setting exists, then read it.
                HttpContext.Current.Application[bufferSizeKey] = Int32.Parse(section.SelectSingleNode("@bufferSize").Value);
                // Entries are not trimmed, so "a.aspx, b.aspx" stores " b.aspx", which never
                // matches a path.
                HttpContext.Current.Application[pagesKey] = section.SelectSingleNode("@pages").Value.Split(',');
            }
            else
            {
                // No se imponen configuraciones en el archivo de configuración así que
                // establecemos los valores por defecto.
                HttpContext.Current.Application[bufferSizeKey] = 1024;
                // Without the section the buffer is 1024 bytes.
                HttpContext.Current.Application[pagesKey] = new String[] { "" };
            }
            return null;
        }

        private bool IsUploadPages()
        {
            // Leemos la configuración.
            HttpApplication app = HttpContext.Current.ApplicationInstance;
            string[] pages = (string[])app.Application[pagesKey];

            // Si está en la lista de páginas aptas.
            for (int i = 0; i < pages.Length; i++)
            {
                // Case-insensitive match against the path without its leading slash:
                // "/upload.aspx" matches "upload.aspx", while "/app/upload.aspx" needs the entry
                // "app/upload.aspx".
                if (pages[i].ToLower() == app.Request.Path.Substring(1).ToLower())
                    return true;
            }
            return false;
        }

        public void Init(HttpApplication app)
        {
            // Leemos la configuración.
            ConfigurationManager.GetSection(configSection);
            // Handlers are attached after the section is read, because BeginRequest casts the
            // buffer size out of application state and needs it present.
            app.BeginRequest += new EventHandler(context_BeginRequest);
            app.Error += new EventHandler(context_Error);
            app.EndRequest += new EventHandler(context_EndRequest);
        }

        private void context_BeginRequest(object sender, EventArgs e)
        {           
            // Obtenemos el contexto de aplicación.
            HttpApplication app = sender as HttpApplication;

            // The worker request is fetched through the context's IServiceProvider, since the body
            // is read from it chunk by chunk.
            HttpWorkerRequest wr = GetWorkerRequest(app.Context);

            //This sleep is very important.
            System.Threading.Thread.Sleep(800);


            // A request without a guid value gets the bare suffixes as keys, and every such upload
            // shares them.
            uploadKey = app.Context.Request.QueryString["guid"] + "uploadprogress";
            contentLengthKey = app.Context.Request.QueryString["guid"] + "uploadlength";
            rwl = new ReaderWriterLock();

            //We cache bufferSize because we need rise up this value soon, after the file was uploaded. 
            int bufferSize = (int)app.Application[bufferSizeKey];

            if (IsUploadPages())
            {
                // Do we have content, within the size allowed by httpRuntime?
                if (app.Context.Request.ContentLength > 0 && app.Context.Request.ContentLength <= GetMaxRequestLength())
                {
                    // Published before any reading, so a poller sees the total as soon as
                    // buffering starts.
                    this.TotalSize = app.Context.Request.ContentLength;

                    // Create an MemoryStream to hold the contents
                    MemoryStream ms = new MemoryStream(app.Context.Request.ContentLength);

                    // Get the first chunk
                    Byte[] buf = wr.GetPreloadedEntityBody();

                    // Write it to the buffer
                    ms.Write(buf, 0, buf.Length);
                    int read = 0;
                    // The preloaded part already counts toward the total; it may be empty or the
                    // whole body.
                    int totalRead = buf.Length;
                    while (totalRead < app.Context.Request.ContentLength)
                    {
                        // How much can I put in the buffer?
                        if (totalRead + bufferSize > app.Context.Request.ContentLength)
                            bufferSize = app.Context.Request.ContentLength - totalRead;

                        // Increase my buffer size
                        buf = new Byte[bufferSize];
                        // Progress is published before each read, so it trails by one chunk while
                        // the loop runs.
                        this.CurrentSize = totalRead;

                        // Get the next chunk
                        read = wr.ReadEntityBody(buf, bufferSize);
                        // A read of zero or less stops the loop; the shorter body gathered so far
                        // is still pushed back.
                        if (read <= 0)
                            break;

                        // Add the number read to the total for this request
                        totalRead += read;

                        // Write it to our stream
                        ms.Write(buf, 0, read);
                    }

                    // Move to beginning to stream
                    ms.Position = 0;

                    // Here is the trick... Now that we've saved the contents to our
                    // stream, read it back
                    Byte[] textParts = new Byte[ms.Length];
                    // The whole buffered body, preloaded part included, is copied out in one array
                    // for the worker request.
                    ms.Read(textParts, 0, (int)ms.Length);


                    // We need to tell ASP.NET/IIS that there is more content for this
                    // request than what the original request said
                    PushRequestToIIS(wr, textParts);
                }
            }
        }

        private void context_EndRequest(object sender, EventArgs e)
        {
            // Si está en la lista de páginas aptas.
            if (IsUploadPages())
            {
                // Clearing on end and on error keeps application state from holding an entry pair
                // for every finished upload.
                this.TotalSize = null;
                this.CurrentSize = null;
            }
        }

        private void context_Error(object sender, EventArgs e)
        {
            // Si está en la lista de páginas aptas.
            if (IsUploadPages())
            {
                this.TotalSize = null;
                this.CurrentSize = null;
            }
        }

        private static long GetMaxRequestLength()
        {
            HttpRuntimeSection runtime = WebConfigurationManager.GetSection("system.web/httpRuntime") as HttpRuntimeSection;
            int kilobytes = runtime != null ? runtime.MaxRequestLength : new HttpRuntimeSection().MaxRequestLength;
            // maxRequestLength is in kilobytes: the default 4096 gives 4194304 bytes, and the long
            // cast keeps large settings from overflowing int.
            return (long)kilobytes * 1024;
        }

        private HttpWorkerRequest GetWorkerRequest(HttpContext context)
        {
            IServiceProvider provider = (IServiceProvider)context;
            return (HttpWorkerRequest)provider.GetService(typeof(HttpWorkerRequest));
        }

        private void PushRequestToIIS(HttpWorkerRequest request, byte[] textParts)
        {
            BindingFlags binding = BindingFlags.NonPublic | BindingFlags.Instance;
            Type t = request.GetType();

            // Walks up by full name because the fields to replace are non-public and declared on
            // that base type.
            while (t != null && t.FullName != "System.Web.Hosting.ISAPIWorkerRequest")
            {
                t = t.BaseType;
            }
            if (t != null)
            {
                // Marks the whole buffered body as preloaded and already read, so the request
                // serves it from memory instead of reading the connection again. A missing field
                // makes GetField return null and SetValue throw.
                t.GetField("_contentAvailLength", binding).SetValue(request, textParts.Length);
                t.GetField("_contentTotalLength", binding).SetValue(request, textParts.Length);
                t.GetField("_preloadedContent", binding).SetValue(request, textParts);
                t.GetField("_preloadedContentRead", binding).SetValue(request, true);
            }
            else
            {
                // Outside ISAPI: Mono's HttpRequest reads the body from its input_stream field; the
                // integrated pipeline takes it back through InsertEntityBody.
                FieldInfo inputStream = typeof(HttpRequest).GetField("input_stream", binding);
                if (inputStream != null)
                    inputStream.SetValue(HttpContext.Current.Request, new MemoryStream(textParts, 0, textParts.Length, false, true));
                else
                    HttpContext.Current.Request.InsertEntityBody(textParts, 0, textParts.Length);
            }
        }



    }
}
