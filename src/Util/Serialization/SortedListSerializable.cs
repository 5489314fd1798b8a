/*
 * Adds XML serialization to SortedList through IXmlSerializable. Each entry becomes an Item
 * element holding a key element and a value element, each written with an XmlSerializer for its
 * own type. WriteXml emits the entries in the list's sorted key order, and ReadXml reads the same
 * shape back, so the two methods must change together.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;

namespace JALMENIA.ApplicationStandard.Util.Serialization
{
    public class SortedListSerializable<TKey, TValue> : SortedList<TKey, TValue>, IXmlSerializable
    {
        public XmlSchema GetSchema()
        {
            return null;
        }
        public void ReadXml(XmlReader reader)
        {
            XmlSerializer xmlSerializerKey = new XmlSerializer(typeof(TKey));
            XmlSerializer xmlSerializerValue = new XmlSerializer(typeof(TValue));

            // An empty wrapper element has no end tag, so once it has been consumed there is
            // nothing left to read.
            bool isEmptyElement = reader.IsEmptyElement;

            reader.Read();

            if (isEmptyElement)
                return;

            while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
            {
                reader.ReadStartElement("Item");

                reader.ReadStartElement("key");
                TKey key = (TKey)xmlSerializerKey.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("value");
                TValue value = (TValue)xmlSerializerValue.Deserialize(reader);
                reader.ReadEndElement();

                // Add throws when the same key appears twice in the XML.
                this.Add(key, value);

                reader.ReadEndElement();
                // Skips whitespace, so the loop test sees either the next Item or the wrapper's
                // end tag.
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }
        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer xmlSerializerKey = new XmlSerializer(typeof(TKey));
            XmlSerializer xmlSerializerValue = new XmlSerializer(typeof(TValue));

            foreach (TKey Key in this.Keys)
            {
                writer.WriteStartElement("Item");

                writer.WriteStartElement("key");
                xmlSerializerKey.Serialize(writer, Key);
                writer.WriteEndElement();

                writer.WriteStartElement("value");
                TValue value = this[Key];
                xmlSerializerValue.Serialize(writer, value);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }
    }
}
