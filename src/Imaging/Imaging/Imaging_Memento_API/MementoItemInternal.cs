namespace Rendario.Imaging
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// Item for Memento.
    /// <list type="bullet">
    /// <item>Section contains other items</item>
    /// <item>Quantity contain numbers</item>
    /// <item>Token are largly opaque to parser</item>
    /// </list>
    /// 
    /// Difference from MementoItem is only in that it stores values as MementoSection instead of object
    /// </summary>
    [Serializable]
    public class MementoItemInternal
    {
        private MementoItemUnit unit;
        private string name;
        /// <summary>
        /// Typed as a section instead of object, so default serialization sees a concrete type.
        /// Unlike MementoItem, it needs no unit-based switch.
        /// </summary>
        private MementoItemSection mementoValue;

        /////////////////////////////////////////////////////////////////////
        #region Constructors
        public MementoItemInternal()
        {
        }
        
        /// <summary>
        /// The unit is stored as given. Nothing here ties it to MementoSection, even though the
        /// value is always a section.
        /// </summary>
        public MementoItemInternal(string name, MementoItemUnit unit, MementoItemSection value)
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
        public MementoItemSection Value
        {
            get { return this.mementoValue; }
            set { this.mementoValue = value; }
        }
        #endregion // Public Properties
    }
}
