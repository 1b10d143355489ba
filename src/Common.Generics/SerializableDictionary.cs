/*
 * Lets a generic dictionary pass through XmlSerializer by implementing IXmlSerializable. WriteXml
 * emits one item element per pair, each holding key and value elements, and a separate
 * XmlSerializer for each type writes their content. ReadXml walks the same shape back and adds
 * each pair. The outer serializer writes the wrapper element itself, so WriteXml writes only the
 * items while ReadXml must step over the wrapper's start and end.
 */
namespace Rendario.Generics
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    /// <summary>
    /// A dictionary that XmlSerializer can write and read: each pair is an item element
    /// holding a key and a value element.
    /// </summary>
    [Serializable]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        /////////////////////////////////////////////////////////////////////
        #region Constructors
        public SerializableDictionary() : base() { }

        /// <summary>
        /// Needed for binary deserialization of the base Dictionary through ISerializable.
        /// </summary>
        protected SerializableDictionary(SerializationInfo info, StreamingContext context) : base(info, context) { }
        #endregion // Constructors

        /////////////////////////////////////////////////////////////////////
        #region IXmlSerializable Members
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // The flag must be read before Read moves past the wrapper; an empty wrapper has no
            // end element, so returning early keeps the next sibling's tags unread.
            bool isEmptyElement = reader.IsEmptyElement;
            reader.Read();
            if (isEmptyElement)
            {
                return;
            }

            // Stops at the wrapper's end element; a key that appears twice makes Add throw.
            while (reader.MoveToContent() != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");
                reader.ReadStartElement("key");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement("value");
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadEndElement();
                this.Add(key, value);
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // Each pair becomes an item holding key and value, each of which wraps the element its
            // type's serializer writes, such as string or int.
            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                writer.WriteStartElement("item");
                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, pair.Key);
                writer.WriteEndElement();
                writer.WriteStartElement("value");
                valueSerializer.Serialize(writer, pair.Value);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
        #endregion // IXmlSerializable Members
    }
}
