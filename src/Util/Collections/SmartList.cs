/*
 * Keeps a List<T> in the page's ViewState, the user's Session or the application Cache under a key
 * built once at construction, and holds no list in memory itself: every read of Items fetches the
 * stored object again, and every write stores it back. All constructors go through Init, which
 * fixes the mode and key and, for ViewState, captures the current page's StateBag by reflection.
 * Get and Set switch on the mode to reach the right store. Construction needs a live HttpContext,
 * because the key or the state bag comes from the current request.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Reflection;
using System.Web.UI;
using System.Web.SessionState;

namespace JALMENIA.ApplicationStandard.Util.Collections
{
    /// <summary>
    /// Usa um dos 3 métodos disponíveis para manter uma lista
    /// </summary>
    public class SmartList<T>
    {
        #region EPersistMode enum
        /// <summary>
        /// Estratégia de cache da lista
        /// </summary>
        public enum EPersistMode : byte
        {
            VIEWSTATE,
            SESSION,
            CACHE
        };
        #endregion

        /// <summary>
        /// page, type, flags and result are filled only while capturing the ViewState in
        /// InitializeFieldsForViewstatePersistense and are not read anywhere else.
        /// </summary>
        System.Web.UI.Page page = null;
        Type type = null;
        BindingFlags flags;

        /// <summary>
        /// Usado apenas com PersistMode=ViewState
        /// </summary>
        StateBag viewState = null;
        object result = null;
        /// <summary>
        /// Storage key, computed once in Init; GetKeyByMode gives its shape for each mode.
        /// </summary>
        string Key;

        EPersistMode PersistMode;
        /// <summary>
        /// When true, the Session and Cache keys are prefixed with the request path, so the same
        /// list on two pages is kept apart.
        /// </summary>
        bool IsoleteByPage;
        /// <summary>
        /// Optional key suffix that separates lists of the same element type; it is null when a
        /// constructor without a name is used, and it then adds nothing to the key.
        /// </summary>
        string Name;

        /// <summary>
        /// Defaults to ViewState storage, isolated by page.
        /// </summary>
        public SmartList()
        {
            Init(EPersistMode.VIEWSTATE, true);
        }

        /// <summary>
        /// Inicia a lista com seu tipo de cache e isolando-a por página
        /// </summary>
        public SmartList(EPersistMode pm)
        {
            Init(pm, true);
        }

        /// <summary>
        /// Inicia a lista com seu tipo de cache e isolando ou não por página,
        /// dependendo do segundo parâmetro
        /// </summary>
        public SmartList(EPersistMode pm, bool isolateByPage)
        {
            Init(pm, isolateByPage);
        }

        /// <summary>
        /// Inicia a lista com seu tipo de cache, isolando ou não por página, e com um nome
        /// que a separa das outras listas do mesmo tipo
        /// </summary>
        public SmartList(EPersistMode pm, bool isolateByPage, string name)
        {
            // Name must be assigned before Init, because Init computes the key from it.
            Name = name;
            Init(pm, isolateByPage);
        }

        private void Init(EPersistMode pm, bool isolateByPage)
        {
            IsoleteByPage = isolateByPage;
            PersistMode = pm;

            // The key depends on IsoleteByPage and PersistMode, so both are set before it is
            // built.
            Key = GetKeyByMode();

            if (pm == EPersistMode.VIEWSTATE)
                InitializeFieldsForViewstatePersistense();
        }

        private void InitializeFieldsForViewstatePersistense()
        {
            if (!(PersistMode == EPersistMode.VIEWSTATE)) throw new Exception("This method can be called only if persistMode = VIEWSTATE");
            // CurrentHandler must be a Page, or the cast throws. Page.ViewState is protected, so
            // it is read by reflection with the NonPublic instance flags.
            page = (Page)HttpContext.Current.CurrentHandler;
            type = typeof(Page);
            flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty;
            result = type.InvokeMember("ViewState", flags, null, page, null);
            viewState = result as StateBag;

            if (viewState == null) throw new Exception("Viewstate not recognized!");
        }

        private object Get()
        {
            switch (PersistMode)
            {
                case EPersistMode.VIEWSTATE:
                    if (viewState == null) throw new Exception("Viewstate is null. Check PersistMode.");
                    return viewState[Key];
                case EPersistMode.SESSION:
                    return HttpContext.Current.Session[Key];
                case EPersistMode.CACHE:
                    return HttpContext.Current.Cache[Key];
                default:
                    throw new Exception("Persist mode not recognized");
            }
        }

        private void Set(Object obj)
        {
            switch (PersistMode)
            {
                case EPersistMode.VIEWSTATE:
                    if (viewState == null) throw new Exception("Viewstate is null. Check PersistMode.");
                    viewState[Key] = obj;
                    break;
                case EPersistMode.SESSION:
                    HttpContext.Current.Session[Key] = obj;
                    break;
                case EPersistMode.CACHE:
                    HttpContext.Current.Cache[Key] = obj;
                    break;
                default:
                    throw new Exception("Persist mode not recognized");
            }
        }

        private string GetKeyByMode()
        {
            // The path prefix is built whenever isolation is on, but the ViewState case ignores it
            // because a page's ViewState already belongs to that page.
            string keyPage = "";

            if (IsoleteByPage)
                keyPage = GetAspxPath();

            switch (PersistMode)
            {
                case EPersistMode.VIEWSTATE:
                    // ToString on this generic type returns its type name including T, so lists
                    // with different element types get different keys.
                    return this.ToString() + Name;
                case EPersistMode.SESSION:                    
                    return keyPage + this.ToString() + Name;
                case EPersistMode.CACHE:
                    // Cache is shared by all users, so the session id is added. For a list on
                    // /app/list.aspx, the key is .app.list.aspx, then the session id, the type
                    // name and Name.
                    string sessionId = HttpContext.Current.Session.SessionID;
                    return keyPage + sessionId + this.ToString() + Name;
                default:
                    throw new Exception("Persist mode is invalid");
            }
        }

        private string GetAspxPath()
        {
            // Slashes become dots, so /app/list.aspx gives .app.list.aspx.
            return HttpContext.Current.Request.Url.AbsolutePath.Replace("/", ".");
        }

        /// <summary>
        /// Nunca é null, equivalente a um collection vazia
        /// </summary>
        public List<T> Items
        {
            get
            {
                // When nothing is stored yet, this returns a fresh empty list that is not saved,
                // so changes to it are lost unless they are written back through the setter.
                if (Get() == null)
                    return new List<T>();
                else
                    return (List<T>)Get();
            }
            set
            {
                Set(value);
            }
        }

        public void Add(T item)
        {                    
            // Read, change and write back. The write is what stores a list that did not exist yet.
            List<T> items = this.Items;
            items.Add(item);            
            this.Items = items;
        }
        public void RemoveAt(int index)
        {
            List<T> items = this.Items;
            items.RemoveAt(index);
            this.Items = items;
        }
    }
}
