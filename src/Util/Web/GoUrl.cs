using System;
using System.Web;

namespace JALMENIA.ApplicationStandard.Util.Web
{
    public class GoUrl : IHttpModule
    {
        /// <summary>You will need to configure this module in the web.config file of your
        /// web and register it with IIS before being able to use it. For more information
        /// see the following link: http://go.microsoft.com/?linkid=8101007
        /// </summary>
        #region IHttpModule Members
        public virtual void Init(HttpApplication app)
        {
            // Every request passes through the URL check before any handler runs.
            app.BeginRequest += new EventHandler(Rewrite_BeginRequest);
        }

        public void Rewrite_BeginRequest(object s, EventArgs e)
        {
            // Any exception from the check is swallowed, so a failing check never stops the
            // request.
            try
            {
                URL.CheckUrl((HttpApplication)s);
            }
            catch
            {
            }
        }


        public virtual void Dispose()
        {
        }
        #endregion

    }
}
