using System;
using System.Text.RegularExpressions;
using System.Web;
using System.Data;
using System.Web.Caching;
using System.Configuration;

namespace JALMENIA.ApplicationStandard.Util.Web
{
    public class URL
    {
        /// <summary>
        /// Metodo para cambiar un campo del Query String de una URL Determinada
        /// </summary>
        /// <param name="url">Dirección web</param>
        /// <param name="fieldName">Nombre del campo del QS donde se cambiará el valor</param>
        /// <param name="fieldValue">Valor del campo del QS donde se cambiará el valor</param>
        public string ChangeQuerystringField(string url, string fieldName, string fieldValue)
        {
            string newQueryString;
            string[] strValues;

            // Everything up to and including the last '/', kept so the page name and query string
            // can be rebuilt after it.
            string newUrl = url.Substring(0, url.LastIndexOf("/") + 1);
            newQueryString = "";
            string pageName = GetPagename(url);

            if (url.IndexOf("?") > -1)
            {
                url = url.Substring(url.IndexOf("?") + 1);
                string[] queryString = url.Split('&');

                newQueryString = "";

                foreach (string nameValue in queryString)
                {
                    strValues = nameValue.Split('=');
                    // Every existing entry for the field is dropped, in any letter case; the
                    // others keep their order and raw text. Example: "a.aspx?x=1&y=2" with y=5
                    // gives "a.aspx?x=1&y=5".
                    if (strValues[0].ToLower() != fieldName.ToLower())
                        newQueryString = newQueryString + nameValue + "&";
                }
            }

            // The new pair always goes last, and fieldValue is appended as given, without URL
            // encoding.
            newQueryString = newQueryString + fieldName + "=" + fieldValue;

            return newUrl + pageName + "?" + newQueryString;
        }

        /// <summary>
        /// Metodo para cambiar un campo del Query String de la pagina actual
        /// </summary>
        /// <param name="fieldName">Nombre del campo del QS donde se cambiará el valor</param>
        /// <param name="fieldValue">Valor del campo del QS donde se cambiará el valor</param>
        public string ChangeQuerystringField(string fieldName,string fieldValue)
        {
            // PathAndQuery includes the query, so the current values are carried over.
            return ChangeQuerystringField(HttpContext.Current.Request.Url.PathAndQuery, fieldName, fieldValue);
        }

        /// <summary>
        /// Metodo para obtener el nombre de la página actual
        /// </summary>
        /// <returns>System.String, nombre de la página actual</returns>
        public string GetPagename()
        {
            return GetPagename(HttpContext.Current.Request.Url.AbsolutePath);
        }

        /// <summary>
        /// Metodo para obtener el nombre de la página de un url determinado
        /// </summary>
        /// <param name="url">Dirección Web</param>
        /// <returns>System.String, nombre de la página</returns>
        public string GetPagename(string url)
        {
            if (url.IndexOf("/") > -1)
            {
                // "/dir/page.aspx?id=1" gives "page.aspx"; a url without '/' or '?' is returned
                // unchanged.
                url = url.Substring(url.LastIndexOf("/") + 1);
            }
            if (url.IndexOf("?") > -1)
            {
                url = url.Substring(0, url.IndexOf("?"));
            }
            return url;
        }

        /// <summary>
        /// Metodo para obtener la url completa de una Ruta fisica
        /// </summary>
        /// <param name="pageRelativePath">Ruta Física</param>
        /// <returns>System.String, la url completa.</returns>
        public string GetCompleteUrl(string pageRelativePath)
        {
            // Always http, whatever the scheme of the current request; pageRelativePath must start
            // with '/'.
            return "http://" + HttpContext.Current.Request.ServerVariables["http_host"] + pageRelativePath;
        }

        /// <summary>
        /// Metodo para cargar las urls configuradas para realizar rewirte urls
        /// </summary>
        /// <param name="app">Aplicación</param>
        public static void CheckUrl(HttpApplication app)
        {
            //Obtenemos la url escrita por el usuario.
            string userUrl = app.Request.Path.ToString().ToLower();
            //Leemos la aplicacion que esta correindo
            string rootUrl = app.Request.ApplicationPath;
            //Leemos del cache la configuracion de las rutas
            string file = ConfigurationManager.AppSettings["RewriteContainer"].ToString();
            DataSet ds;
            // The parsed file is cached under "ds" and dropped when the file changes; the key is
            // shared across the whole application cache.
            if (app.Context.Cache.Get("ds") == null)
            {
                ds = new DataSet();
                ds.ReadXml(file);
                app.Context.Cache.Insert("ds", ds, new CacheDependency(file));
            }
            else
                ds = (DataSet)app.Context.Cache.Get("ds");
            
            //Recorremos la lista de urls configuradas.
            foreach (System.Data.DataRow item in ds.Tables[0].Rows)
            {
                //Aceptamun nuestro patron
                Regex r = new Regex(item["url"].ToString());
                //Comparamos la url escrita con el patron aceptado.
                Match m = r.Match(userUrl);
                // The path is lowercased before matching, so patterns must be lowercase. Every
                // matching rule rewrites in turn, and the last match wins.
                if (m.Success)
                {
                    // The text after the match is appended to the rule's query string: pattern
                    // "products/" with querystring "cat=" on "/shop/products/shoes" gives
                    // "cat=shoes".
                    app.Context.RewritePath(rootUrl + item["rewrite"].ToString(), "", item["querystring"].ToString() + userUrl.Substring(m.Index + m.Length));
                }
            }
        }
    }
}
