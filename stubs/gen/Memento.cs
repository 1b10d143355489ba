// Stand-in for the memento part of the microscope control server's COM library (namespace gen).
// It keeps the tree that MementoHelper.GetComMemento builds and hands it back to CreateMementoFromCom;
// nothing else of the real library is here.
namespace gen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Units of memento items; the numbers are those of Rendario.Imaging.MementoItemUnit.
    /// </summary>
    public enum enMementoItemUnit
    {
        cMementoItemSection = 0
    }

    public interface IMementoItem
    {
        string Name { get; }

        enMementoItemUnit Unit { get; }

        /// <summary>
        /// The value; an IMementoSection for a section.
        /// </summary>
        object Value { get; }

        bool Valid { get; }

        /// <summary>
        /// The section item that holds this item, null at the top.
        /// </summary>
        IMementoItem Parent { get; }
    }

    public interface IMementoSection
    {
        IEnumerable<IMementoItem> Items { get; }
    }

    public interface IMemento : IMementoSection
    {
        /// <summary>
        /// Find an item by its dotted path, such as "View.ActiveBeam"; null where there is none.
        /// </summary>
        IMementoItem Find(string path);
    }

    /// <summary>
    /// The items of a memento or of one of its sections, as they are added.
    /// </summary>
    public class MementoItemCollection
    {
        internal readonly List<Tuple<string, enMementoItemUnit, object>> Entries = new List<Tuple<string, enMementoItemUnit, object>>();

        public void AddItem(string name, enMementoItemUnit unit, object value)
        {
            this.Entries.Add(Tuple.Create(name, unit, value));
        }

        public void AddSection(string name, MementoItemCollection collection)
        {
            this.AddItem(name, enMementoItemUnit.cMementoItemSection, collection);
        }
    }

    public class MementoFactory
    {
        public IMemento CreateMemento(MementoItemCollection collection)
        {
            return new MementoSection(collection, null);
        }
    }

    internal class MementoSection : IMemento
    {
        private readonly List<IMementoItem> items;

        public MementoSection(MementoItemCollection collection, IMementoItem owner)
        {
            this.items = collection.Entries.Select(e => (IMementoItem)new MementoItem(e.Item1, e.Item2, e.Item3, owner)).ToList();
        }

        public IEnumerable<IMementoItem> Items => this.items;

        public IMementoItem Find(string path)
        {
            IMementoSection section = this;
            IMementoItem found = null;
            foreach (var name in path.Split('.'))
            {
                found = section?.Items.FirstOrDefault(i => i.Name == name);
                section = found?.Value as IMementoSection;
            }
            return found;
        }
    }

    internal class MementoItem : IMementoItem
    {
        public MementoItem(string name, enMementoItemUnit unit, object value, IMementoItem parent)
        {
            this.Name = name;
            this.Unit = unit;
            this.Parent = parent;
            this.Value = unit == enMementoItemUnit.cMementoItemSection ? new MementoSection((MementoItemCollection)value, this) : value;
        }

        public string Name { get; }

        public enMementoItemUnit Unit { get; }

        public object Value { get; }

        public bool Valid => true;

        public IMementoItem Parent { get; }
    }
}
