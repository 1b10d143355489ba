/*
 * Holds quantified metadata as one object graph of sections and turns it into XML text and back
 * with DataContractSerializer. Serialize and Deserialize use the same contract type, so a
 * DataMember added to any section is carried both ways.
 */
namespace Rendario.Common.Metadata
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Xml;
    using Rendario.Common.Metadata.Interfaces.Quantified;

    /// <summary>
    /// What the instrument knew when it took an image, each value with its unit.
    /// </summary>
    [Serializable]
    [DataContract]
    public class MetadataQuantified : IMetadataQuantified
    {
        /// <summary>
        /// Core, Instrument, Acquisition and BinaryResult start null, since their types need
        /// constructor arguments; the other sections start as empty objects.
        /// </summary>
        [DataMember]
        public CoreQuantified Core { get; set; }

        [DataMember]
        public InstrumentQuantified Instrument { get; set; }

        [DataMember]
        public AcquisitionQuantified Acquisition { get; set; }

        /// <summary>
        /// Initializers run only for new instances: DataContractSerializer skips constructors when
        /// reading, so a section missing from the XML comes back null even here.
        /// </summary>
        [DataMember]
        public StageSettingsQuantified StageSettings { get; set; } = new StageSettingsQuantified();

        [DataMember]
        public OpticsQuantified Optics { get; set; } = new OpticsQuantified();

        [DataMember]
        public ScanSettingsQuantified ScanSettings { get; set; } = new ScanSettingsQuantified();

        [DataMember]
        public VacuumPropertiesQuantified VacuumProperties { get; set; } = new VacuumPropertiesQuantified();

        [DataMember]
        public BinaryResultQuantified BinaryResult { get; set; }

        [DataMember]
        public List<ScanningDetectorQuantified> Detectors { get; set; } = new List<ScanningDetectorQuantified>();

        [DataMember]
        public List<GisQuantified> GasInjectionSystems { get; set; } = new List<GisQuantified>();

        /// <summary>
        /// The metadata as XML; Deserialize reads it back.
        /// </summary>
        public string Serialize()
        {
            using (var text = new StringWriter())
            {
                // Leaving out the declaration makes the string start at the root element; the
                // writer is disposed before ToString so its buffered output reaches the text.
                using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    new DataContractSerializer(typeof(MetadataQuantified)).WriteObject(writer, this);
                }
                return text.ToString();
            }
        }

        public static MetadataQuantified Deserialize(string xml)
        {
            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                // XML for another root type or contract fails in ReadObject with a
                // SerializationException.
                return (MetadataQuantified)new DataContractSerializer(typeof(MetadataQuantified)).ReadObject(reader);
            }
        }
    }
}
