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
    public class MetadataQuantified : IMetadataQuantified
    {
        public CoreQuantified Core { get; set; }

        public InstrumentQuantified Instrument { get; set; }

        public AcquisitionQuantified Acquisition { get; set; }

        public StageSettingsQuantified StageSettings { get; set; } = new StageSettingsQuantified();

        public OpticsQuantified Optics { get; set; } = new OpticsQuantified();

        public ScanSettingsQuantified ScanSettings { get; set; } = new ScanSettingsQuantified();

        public VacuumPropertiesQuantified VacuumProperties { get; set; } = new VacuumPropertiesQuantified();

        public BinaryResultQuantified BinaryResult { get; set; }

        public List<ScanningDetectorQuantified> Detectors { get; set; } = new List<ScanningDetectorQuantified>();

        public List<GisQuantified> GasInjectionSystems { get; set; } = new List<GisQuantified>();

        /// <summary>
        /// The metadata as XML; Deserialize reads it back.
        /// </summary>
        public string Serialize()
        {
            using (var text = new StringWriter())
            {
                using (var writer = XmlWriter.Create(text))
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
                return (MetadataQuantified)new DataContractSerializer(typeof(MetadataQuantified)).ReadObject(reader);
            }
        }
    }
}
