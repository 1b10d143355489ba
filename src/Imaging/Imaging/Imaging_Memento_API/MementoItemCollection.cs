/*
 * A name-keyed dictionary of MementoItem entries; each add wraps the arguments in a new
 * MementoItem. AddSection nests a MementoItemSection as an entry's value, which is how
 * hierarchical memento data is built.
 */
namespace Rendario.Imaging
{
    using System;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;
    using Rendario.Generics;

    /// <summary>
    /// mementoItemCollection - collection of MementoItem keyed by name
    /// </summary>
    [Serializable]
    public class MementoItemCollection : SerializableDictionary<string, MementoItem>
    {
        /////////////////////////////////////////////////////////////////////
        #region MementoItemCollection Constructors
        public MementoItemCollection() : base() { }

        /// <summary>
        /// Hands the serialization data to the base dictionary constructor so the collection can be
        /// rebuilt during deserialization.
        /// </summary>
        protected MementoItemCollection(SerializationInfo info, StreamingContext context) : base(info, context) { }
        #endregion // MementoItemCollection Constructors

        /////////////////////////////////////////////////////////////////////
        #region Public Methods

        public void AddItem(string name, MementoItemUnit unit, object value)
        {
            // The key and the item's Name are the same string, so a lookup by key and the Name
            // written to XML agree.
            base.Add(name, new MementoItem(name, unit, value));
        }

        public void AddSection(string name, MementoItemSection collection)
        {
            // The MementoSection unit makes MementoItem.WriteXml and ReadXml use the
            // MementoItemSection serializer for this value instead of the object serializer.
            this.AddItem(name, MementoItemUnit.MementoSection, collection);
        }

        #endregion // Public Methods
    }
}
