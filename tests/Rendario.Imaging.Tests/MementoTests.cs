/*
 * Checks two paths of memento data: mapping a memento's sections to quantified metadata, with that
 * metadata's own XML round trip, and writing a MementoItemCollection through XmlSerializer with
 * scalars of several types, nested sections and an empty section.
 */
namespace Rendario.Imaging.Tests
{
    using System;
    using System.IO;
    using System.Xml.Serialization;
    using Rendario.Common.Metadata;
    using Xunit;

    public class MementoTests
    {
        [Fact]
        public void ConvertToMetadata_MapsTheActiveBeamAndIgnoresTheOthers()
        {
            // The electron memento also holds an IBeam section with other values, so the shared
            // assertions fail if the mapping reads the wrong beam section.
            var metadata = (MetadataQuantified)Memento.ConvertToMetadata(new Memento(TestData.ElectronMemento()));
            // A second memento with only View and Detectors shows that the detector name comes
            // from the memento given, here TLD instead of ETD.
            var other = new MementoItemCollection();
            other.AddSection("View", TestData.Section(("ActiveBeam", "Electron")));
            other.AddSection("Detectors", TestData.Section(("Name", "TLD")));
            var second = (MetadataQuantified)Memento.ConvertToMetadata(new Memento(other));

            TestData.AssertElectronMetadata(metadata);
            Assert.Equal("TLD", Assert.Single(second.Detectors).DetectorName);
        }

        [Fact]
        public void MetadataQuantified_SerializeThenDeserialize_KeepsTheValues()
        {
            var metadata = Memento.ConvertToMetadata(new Memento(TestData.ElectronMemento()));

            // Serialize gives XML text and Deserialize reads it back, so every value that
            // AssertElectronMetadata checks must survive the text form.
            TestData.AssertElectronMetadata(MetadataQuantified.Deserialize(metadata.Serialize()));
        }

        [Fact]
        public void MementoItemCollection_RoundTripsThroughXmlSerializer()
        {
            var collection = new MementoItemCollection();
            collection.AddItem("Name", MementoItemUnit.MementoItemUnitScalar, "sample");
            collection.AddItem("Count", MementoItemUnit.MementoItemUnitScalar, 12);
            collection.AddItem("On", MementoItemUnit.MementoItemUnitScalar, true);
            collection.AddItem("Date", MementoItemUnit.MementoItemUnitScalar, TestData.Date);
            collection.AddSection("Beam", TestData.Section(("Scan", TestData.Section(("Width", 1.5e-5)))));
            collection.AddSection("Empty", new MementoItemSection());

            var serializer = new XmlSerializer(typeof(MementoItemCollection));
            var stream = new MemoryStream();
            serializer.Serialize(stream, collection);
            stream.Position = 0;
            var read = (MementoItemCollection)serializer.Deserialize(stream);

            // Keys must come back in the order they were added.
            Assert.Equal(new[] { "Name", "Count", "On", "Date", "Beam", "Empty" }, read.Keys);
            Assert.Equal("sample", read["Name"].Value);
            Assert.Equal(12, read["Count"].Value);
            Assert.Equal(true, read["On"].Value);
            Assert.Equal(TestData.Date, read["Date"].Value);
            // AddSection marks the item with the MementoSection unit, and the nested Scan section
            // must keep its own scalar two levels down.
            Assert.Equal(MementoItemUnit.MementoSection, read["Beam"].Unit);
            var scan = (MementoItemSection)((MementoItemSection)read["Beam"].Value)["Scan"].Value;
            Assert.Equal(MementoItemUnit.MementoItemUnitScalar, scan["Width"].Unit);
            Assert.Equal(1.5e-5, scan["Width"].Value);
            // An empty section must come back as an empty section; a null value would fail here.
            Assert.Empty((MementoItemSection)read["Empty"].Value);
        }
    }
}
