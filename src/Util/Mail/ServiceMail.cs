/*
 * Describes one queued mail message (recipient, subject, HTML body, priority, attachment bytes and
 * a retry counter) and persists it with BinaryFormatter as a .bin file in the mail container
 * folder, where ServiceMailControl later picks it up and sends it. ExtractBodyFrom fills Body from
 * a template file chosen by the current culture and replaces $KEY tokens with values from a
 * Hashtable. Serialization through ISerializable writes each field under a fixed name, and the
 * protected constructor reads the fields back under the same names. High-priority messages go to a
 * Fast subfolder so they can be processed on their own.
 */
using System;
using System.IO;
using System.Web;
using System.Threading;
using System.Configuration;
using System.Collections;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace JALMENIA.ApplicationStandard.Util.Mail
{
    [Serializable]
    public class ServiceMail: ISerializable
    {
        private string _to;        
        private string _subject;        
        private string _body;
        /// <summary>
        /// Counts failed sends. ServiceMailControl increments it and stops retrying once it passes
        /// the configured limit.
        /// </summary>
        private int _attempts=0;
        private ServiceMailPriority _serviceMailPriority = ServiceMailPriority.Normal;
        private ListServiceMailAttachment _attachments = null;        

        public string To
        {
            get { return _to; }
            set { _to = value; }
        }
        public string Subject
        {
            get { return _subject; }
            set { _subject = value; }
        }        
        public string Body
        {
            get { return _body; }
            set { _body = value; }
        }        
        public int Attempts
        {
            get { return _attempts; }
            set { _attempts = value; }
        }
        public ServiceMailPriority Priority
        {
            get { return _serviceMailPriority; }
            set { _serviceMailPriority = value; }
        }        
        /// <summary>
        /// The list is created on first read, so callers and GetObjectData never get null from this
        /// property.
        /// </summary>
        public ListServiceMailAttachment Attachments
        {
            get {
                if (_attachments == null)
                    _attachments = new ListServiceMailAttachment();
                return _attachments;
            }
            set { _attachments = value; }
        }        

        public ServiceMail() {}
        /// <summary>
        /// A path that contains a backslash, or no slash at all, is used as a file path as is. A
        /// path with only forward slashes, such as ~/Templates/mail.htm, is treated as virtual and
        /// mapped through the current request, which must exist.
        /// </summary>
        public void ExtractBodyFrom(Hashtable ht, string pathFile)
        {            
            StreamReader sr = null;

            string theLine = "";

            bool isRealPath;

            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

            isRealPath = pathFile.IndexOf("\\") > -1 || (pathFile.IndexOf("\\") == -1 && pathFile.IndexOf("/") == -1);

            if (!isRealPath)
            {
                if (HttpContext.Current == null)
                    throw new Exception("Você informou um caminho virtual, mas na hora de converter a propriedade CURRENT do objeto HTTPCONTEXT estava nula. Verifique!"
);
                pathFile = HttpContext.Current.Server.MapPath(pathFile);
            }

            // Mapping happens first, so the culture-specific file is looked for next to the
            // physical file.
            pathFile=GetMaskFilename(pathFile);
 

            try
            {
                sr = new StreamReader(pathFile,System.Text.Encoding.Default);

                while(!(sr.Peek() == -1))
                {
                    theLine = sr.ReadLine();

                    if (ht != null)
                    {
                        // Each key is upper-cased and matched after a dollar sign, so key id with
                        // value 42 turns $ID into 42. Replacement works line by line.
                        foreach (string htKey in ht.Keys)
                            theLine = theLine.Replace("$" + htKey.ToUpper(), ht[htKey].ToString());
                    }

                    // AppendLine adds a line break after every line, so the body ends with one
                    // even when the file does not.
                    stringBuilder.AppendLine(theLine);
                }
            }
            finally
            {
                if (!(sr == null))
                    sr.Close();
            }

            this.Body = stringBuilder.ToString();
            stringBuilder = null;
        }
        /// <summary>
        /// Returns the path unchanged when the lower-cased culture name exactly equals the
        /// LanguageDefault setting. Otherwise it inserts the culture before the extension, so
        /// C:\t\mail.htm under culture en-US becomes C:\t\mail.en-us.htm, and it throws if that
        /// file does not exist.
        /// </summary>
        private string GetMaskFilename(string fullpath)
        {
            string shortname = Path.GetFileNameWithoutExtension(fullpath);
            string extension = Path.GetExtension(fullpath);

            string languageCurrent = Thread.CurrentThread.CurrentCulture.Name.ToLower();
            string languageDefault = ConfigurationManager.AppSettings["LanguageDefault"];

            if (languageCurrent == languageDefault)
                return fullpath;
            
            string fileMask = fullpath.Substring(0, fullpath.LastIndexOfAny(new char[] { '\\', '/' }) + 1) + shortname + "." + languageCurrent + extension;
            
            if (!System.IO.File.Exists(fileMask))
                throw new Exception("ServiceMail - MaskFile of the current culture doest not exist. See the full path: " + fileMask);

            return fileMask;
        }
        /// <summary>
        /// Called by the formatter on deserialization. The names read here must match those written
        /// in GetObjectData.
        /// </summary>
        protected ServiceMail(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            this._to = (string)info.GetValue("InfoMailTo", typeof(string));
            this._subject = (string)info.GetValue("InfoMailSubject", typeof(string));
            this._body = (string)info.GetValue("InfoMailBody", typeof(string));
            this._serviceMailPriority = (ServiceMailPriority)info.GetValue("InfoMailPriority", typeof(ServiceMailPriority));
            this._attempts = (int)info.GetValue("InfoMailAttempts", typeof(int));
            this._attachments = (ListServiceMailAttachment)info.GetValue("InfoMailAttachments", typeof(ListServiceMailAttachment));
        }
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            info.AddValue("InfoMailTo", To);
            info.AddValue("InfoMailSubject", Subject);
            info.AddValue("InfoMailBody", Body);
            info.AddValue("InfoMailPriority", Priority);
            info.AddValue("InfoMailAttempts", Attempts);
            // Reads through the property, so a null attachment list is written as an empty one.
            info.AddValue("InfoMailAttachments", Attachments);
        }
        /// <summary>
        /// The file is named after GetHashCode plus .bin and, for High priority, goes into the Fast
        /// subfolder. Any exception, including an I/O failure, is swallowed, so the caller cannot
        /// tell whether the message was queued.
        /// </summary>
        public void Save()
        {            
            try
            {
                if (!Directory.Exists(ServiceMailContainer.Container()))
                    Directory.CreateDirectory(ServiceMailContainer.Container());

                BinaryFormatter b = new BinaryFormatter();

                FileStream f;

                string file=ServiceMailContainer.Container();

                if (Priority == ServiceMailPriority.High)
                {
                    if (!Directory.Exists(ServiceMailContainer.Container() + "Fast\\"))
                        Directory.CreateDirectory(ServiceMailContainer.Container() + "Fast\\");
                    file += "Fast\\";
                }

                file += this.GetHashCode().ToString() + ".bin";

                using (f = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Delete))
                {
                    b.Serialize(f, this);
                }
            }
            catch {}
        }
        /// <summary>
        /// Only the name after the last slash or backslash is kept, and the file bytes are read
        /// into memory at once, so the source file may change or disappear afterwards.
        /// </summary>
        public void AttachmentAdd(string fileName)
        {
            using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                ServiceMailAttachment serviceMailAttachment = new ServiceMailAttachment();
                serviceMailAttachment.FileName = fileName.Substring(fileName.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
                serviceMailAttachment.Attachment = ServiceMailControl.ReadBinary(fileStream);
                this.Attachments.Add(serviceMailAttachment);
            }
        }
    }
}
