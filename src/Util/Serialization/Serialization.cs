/*
 * Turns an object into UTF-8 XML text with XmlSerializer, writes text to a file, and reads a file
 * back into an object of a given type. The calls share no state, so each one builds its own
 * serializer; text from Serialize can be stored with Save and later reloaded with Deserialize.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Web;
using System.Text;

namespace JALMENIA.ApplicationStandard.Util.Serialization
{
    /// <summary>
    /// Metodos Publicos Disponibles para serializar:
    /// Serialize(object source)
    /// Save(string fileName, string output)
    /// 
    /// Metodos Publicos Disponibles para Abrir:
    /// Deserialize(string path, Type type)
    /// </summary>
    public class Serialization
    {
        /// <summary>
        /// Metodo que convierte un archivo serializable a texto
        /// </summary>
        /// <param name="source">datagram</param>
        /// <returns>System.String</returns>
        public string Serialize(object source)
        {
            string ret;
            using (MemoryStream streamObject = new MemoryStream())
            {
                // Built from the runtime type, so a derived object is written with its own
                // members; a null source throws here.
                XmlSerializer serializer = new XmlSerializer(source.GetType());
                using (XmlTextWriter xmlWriter = new XmlTextWriter(streamObject, Encoding.UTF8))
                {
                    serializer.Serialize(xmlWriter, source);
                    // Pushes buffered XML into the stream before it is read back; without it the
                    // text could come back short.
                    xmlWriter.Flush();
                    using (StreamReader sr = new StreamReader(streamObject, Encoding.UTF8))
                    {
                        // Rewinds the stream, since the reader starts at the current position,
                        // which is the end after writing.
                        streamObject.Position = 0;
                        ret = sr.ReadToEnd();
                    }
                }
            }
            return ret;
        }

        public void Save(string filename, string content)
        {
            StreamWriter sw = null;
            try
            {
                // The false argument overwrites an existing file instead of appending to it.
                sw = new StreamWriter(filename, false, Encoding.UTF8);
                sw.Write(content);
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
        }

        public object Deserialize(string path, Type type)
        {
            object obj;

            //Cargamos el contenido del archivo
            string content;
            StreamReader sr = null;
            try
            {              
                  sr = new StreamReader(path);
                  content = sr.ReadToEnd();
            }
            finally
            {
                if (sr != null)
                    sr.Close();
            }
            
            //Cargamos y Deserializamos el archivo
            using (MemoryStream streamObject = new MemoryStream())
            {
                using (StreamWriter sw = new StreamWriter(streamObject, Encoding.UTF8))
                {
                    // Re-encodes the file text as UTF-8 into memory so the XmlReader parses bytes.
                    sw.Write(content);
                    sw.Flush();
                    XmlSerializer serializer = new XmlSerializer(type);
                    streamObject.Position = 0;
                    XmlReaderSettings settings = new XmlReaderSettings();
                    // DTDs are prohibited and no resolver is set, so a document with a DOCTYPE
                    // throws instead of loading.
                    settings.DtdProcessing = DtdProcessing.Prohibit;
                    settings.XmlResolver = null;
                    using (XmlReader reader = XmlReader.Create(streamObject, settings))
                    {
                        obj = serializer.Deserialize(reader);
                    }
                }
            }
            
            return obj;
        }
    }
}
