namespace Rendario.Imaging
{
    using System;
    using System.Linq;
    using System.Xml.Serialization;
    using System.Xml;
    using System.Xml.Schema;

    /// <summary>
    /// Item for Memento.
    /// <list type="bullet">
    /// <item>Section contains other items</item>
    /// <item>Quantity contain numbers</item>
    /// <item>Token are largly opaque to parser</item>
    /// </list>
    /// </summary>
    [Serializable]
    [XmlRoot("MementoItem")]
    public class MementoItem : IXmlSerializable
    {
        private string name;
        private MementoItemUnit unit;
        private object mementoValue;

        /////////////////////////////////////////////////////////////////////
        #region Constructors
        public MementoItem()
        {
        }

        public MementoItem(string name, MementoItemUnit unit, object value)
        {
            this.name = name;
            this.unit = unit;
            this.mementoValue = value;
        }
        #endregion // Constructors

        /////////////////////////////////////////////////////////////////////
        #region Public Properties
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        /// <summary>
        /// memento item unit
        /// </summary>
        public MementoItemUnit Unit
        {
            get { return this.unit; }
            set { this.unit = value; }
        }

        /// <summary>
        /// value to be recovered by _Memento.
        /// </summary>
        public object Value
        {
            get { return this.mementoValue; }
            set { this.mementoValue = value; }
        }
        #endregion // Public Properties

        /////////////////////////////////////////////////////////////////////
        #region IXmlSerializable Members
        public XmlSchema  GetSchema()
	    {
		    return null;
	    }
 
        /// <summary>
        /// Handle load from stream of xml
        /// </summary>
        /// <param name="reader">source document</param>
        public void ReadXml(XmlReader reader)
        {
            // These serializers are rebuilt on every call. Their element names must match what
            // WriteXml writes, so keep the two methods in step.
            XmlSerializer mis = new XmlSerializer(typeof(MementoItemSection));
            XmlSerializer miu = new XmlSerializer(typeof(MementoItemUnit));
            XmlSerializer os = new XmlSerializer(typeof(object));

            // Check to see if the object is an empty tag (<test/>)

            bool isEmptyElement = reader.IsEmptyElement;

            // Move past container

            reader.Read();

            // A self-closing container has no end tag, so return here instead of reaching
            // ReadEndElement below. The item keeps its default values.
            if (isEmptyElement)
            {
                return; // Leave the base object empty
            } 

            // An open/close pair with no content is left at its end tag. In that case skip the
            // fields and let ReadEndElement consume it.
            if (reader.NodeType != XmlNodeType.EndElement)        // Added Node Type checking
            {
                // Read in the same order WriteXml writes: Name, then unit, then value.
                reader.ReadStartElement("Name");
                this.name = reader.ReadString();
                reader.ReadEndElement();
                this.unit = (MementoItemUnit) miu.Deserialize(reader);
                // The unit decides which serializer reads the value. A section has to come back
                // through the section serializer it was written with.
                if (this.unit == MementoItemUnit.MementoSection)
                {
                    this.mementoValue = mis.Deserialize(reader);
                }
                else
                {
                    // Other values go through an object serializer, so they must be types it can
                    // handle with no extra known types.
                    this.mementoValue = os.Deserialize(reader);
                }
            }
            // Consumes the container's closing tag so the caller's reader is left after this item.
            reader.ReadEndElement();

        }

        // Write our data to the outgoing stream

        /// <summary>
        /// Handle save to stream of xml
        /// </summary>
        /// <param name="writer">target document</param>
        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer mis = new XmlSerializer(typeof(MementoItemSection));
            XmlSerializer miu = new XmlSerializer(typeof(MementoItemUnit));
            XmlSerializer os = new XmlSerializer(typeof(object));

            // Only the content is written. The caller writes the container element, and ReadXml
            // expects that element around the fields.
            writer.WriteStartElement("Name");
            writer.WriteString(this.name);
            writer.WriteEndElement();

            miu.Serialize(writer, unit);

            if (this.unit == MementoItemUnit.MementoSection)
            {
                // When the unit is MementoSection, the value must be a MementoItemSection, or the
                // section serializer rejects it.
                mis.Serialize(writer, this.mementoValue);
            }
            else
            {
                os.Serialize(writer, this.mementoValue);
            }
        }
        #endregion // IXmlSerializable Members
    }
}
