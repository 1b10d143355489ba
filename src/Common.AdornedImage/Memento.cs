/*
 * Holds a collection of memento items and turns a memento into quantified metadata through
 * MementoHelper.
 */
namespace Rendario.Imaging
{
    using System;
    using Rendario.Common.Metadata.Interfaces.Quantified;

    [Serializable]
    public class Memento
    {
        private MementoItemCollection mementoItems;

        public Memento() { }

        public Memento(MementoItemCollection mementoItems)
        {
            this.mementoItems = mementoItems;
        }

        /// <summary>
        /// Converts the memento to its COM form, then rebuilds metadata from that. The memento
        /// produced through the out argument is assigned only to the local parameter, so the
        /// caller's reference stays unchanged.
        /// </summary>
        public static IMetadataQuantified ConvertToMetadata(Memento memento)
        {
            var comMemento = MementoHelper.GetComMemento(memento);
            return MementoHelper.CreateMementoFromCom(comMemento, out memento);
        }

        public MementoItemCollection Items
        {
            get => this.mementoItems;
            set => this.mementoItems = value;
        }
    }
}
