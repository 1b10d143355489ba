/*
 * A nested, name-keyed dictionary of MementoItem entries that can itself be stored as the value of
 * another item. AddSection nests sections inside sections to any depth.
 */
namespace Rendario.Imaging
{
    using System;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;
    using Rendario.Generics;

    /// <summary>
    /// mementoItemSection - collection of MementoItem keyed by name, used as a nested section.
    /// </summary>
    [Serializable]
    public class MementoItemSection : SerializableDictionary<string, MementoItem>
    {
        /////////////////////////////////////////////////////////////////////
        #region MementoItemSection Constructors
        public MementoItemSection() : base() { }

        /// <summary>
        /// Passes serialization data to the base dictionary so a nested section is restored along
        /// with its parent.
        /// </summary>
        protected MementoItemSection(SerializationInfo info, StreamingContext context) : base(info, context) { }
        #endregion // MementoItemSection Constructors

        /////////////////////////////////////////////////////////////////////
        #region Public Methods
        public void AddItem(string name, MementoItemUnit unit, object value)
        {
            // Each entry's Name repeats its key.
            base.Add(name, new MementoItem(name, unit, value));
        }

        public void AddSection(string name, MementoItemSection collection)
        {
            // With the MementoSection unit, MementoItem serializes this value with the
            // MementoItemSection serializer, and on reading it restores a MementoItemSection
            // rather than a plain object.
            this.AddItem(name, MementoItemUnit.MementoSection, collection);
        }
        #endregion // Public Methods
    }
}
