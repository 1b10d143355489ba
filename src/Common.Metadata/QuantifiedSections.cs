/*
 * Defines the sections that make up quantified metadata, each a DataContract whose DataMember
 * properties DataContractSerializer writes and reads. Physical amounts use the unit-typed
 * quantities such as Length or Voltage, while counts, names and modes stay plain ints, strings and
 * enums. Members with private setters are fixed by their section's constructor yet still restored
 * on reading, because the serializer sets them without calling any constructor. Optional pairs and
 * tilts are nullable structs, so a missing value differs from zero.
 */
namespace Rendario.Common.Metadata
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Runtime.Serialization;
    using Rendario.Common.Quantities;

    [Serializable]
    [DataContract]
    public class CoreQuantified
    {
        /// <summary>
        /// ID and both versions are fixed here; only UserID can change after construction.
        /// </summary>
        public CoreQuantified(Guid id, string version, string productVersion)
        {
            this.ID = id;
            this.Version = version;
            this.ProductVersion = productVersion;
        }

        [DataMember]
        public Guid ID { get; private set; }

        [DataMember]
        public string Version { get; private set; }

        [DataMember]
        public string ProductVersion { get; private set; }

        [DataMember]
        public string UserID { get; set; }
    }

    [Serializable]
    [DataContract]
    public class InstrumentQuantified
    {
        /// <summary>
        /// Only Vendor is read-only; the instrument ID and acquisition server passed here can be
        /// replaced later, and the other instrument fields start null.
        /// </summary>
        public InstrumentQuantified(string vendor, string instrumentID, string acquisitionServer)
        {
            this.Vendor = vendor;
            this.InstrumentID = instrumentID;
            this.AcquisitionServer = acquisitionServer;
        }

        [DataMember]
        public string Vendor { get; private set; }

        [DataMember]
        public string InstrumentID { get; set; }

        [DataMember]
        public string AcquisitionServer { get; set; }

        [DataMember]
        public string AcquisitionServerVersion { get; set; }

        [DataMember]
        public string ControlSoftware { get; set; }

        [DataMember]
        public string ControlSoftwareVersion { get; set; }

        [DataMember]
        public string InstrumentClass { get; set; }

        [DataMember]
        public string InstrumentModel { get; set; }
    }

    [Serializable]
    [DataContract]
    public class AcquisitionQuantified
    {
        /// <summary>
        /// Only the start time is taken here; AcquisitionDatetime stays at its default until set,
        /// and BeamType and SourceType default to None and Unknown.
        /// </summary>
        public AcquisitionQuantified(DateTime acquisitionStartDateTime)
        {
            this.AcquisitionStartDateTime = acquisitionStartDateTime;
        }

        [DataMember]
        public DateTime AcquisitionStartDateTime { get; private set; }

        [DataMember]
        public DateTime AcquisitionDatetime { get; set; }

        [DataMember]
        public BeamType BeamType { get; set; }

        [DataMember]
        public SourceType SourceType { get; set; }
    }

    /// <summary>
    /// Being a struct, a default TiltQuantified holds null for both angles; StagePositionQuantified
    /// stores it as nullable, so no tilt is distinct from a tilt of zero.
    /// </summary>
    [Serializable]
    [DataContract]
    public struct TiltQuantified
    {
        public TiltQuantified(Angle alpha, Angle beta)
        {
            this.Alpha = alpha;
            this.Beta = beta;
        }

        [DataMember]
        public Angle Alpha { get; private set; }

        [DataMember]
        public Angle Beta { get; private set; }
    }

    [Serializable]
    [DataContract]
    public class StagePositionQuantified
    {
        /// <summary>
        /// Every coordinate is fixed at construction, so a changed position needs a new object.
        /// </summary>
        public StagePositionQuantified(Length x, Length y, Length z, Angle rotation, TiltQuantified? tilt)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
            this.Rotation = rotation;
            this.Tilt = tilt;
        }

        [DataMember]
        public Length X { get; private set; }

        [DataMember]
        public Length Y { get; private set; }

        [DataMember]
        public Length Z { get; private set; }

        [DataMember]
        public Angle Rotation { get; private set; }

        [DataMember]
        public TiltQuantified? Tilt { get; private set; }
    }

    [Serializable]
    [DataContract]
    public class StageSettingsQuantified
    {
        /// <summary>
        /// Both start null, even though MetadataQuantified creates this section.
        /// </summary>
        [DataMember]
        public StagePositionQuantified StagePosition { get; set; }

        [DataMember]
        public Temperature HolderTemperature { get; set; }
    }

    [Serializable]
    [DataContract]
    public class ApertureQuantified
    {
        /// <summary>
        /// Every member is fixed at construction, so entries in the Apertures list of
        /// OpticsQuantified are replaced rather than edited.
        /// </summary>
        public ApertureQuantified(int instanceIndex, string type, Length diameter, string quality)
        {
            this.InstanceIndex = instanceIndex;
            this.Type = type;
            this.Diameter = diameter;
            this.Quality = quality;
        }

        [DataMember]
        public int InstanceIndex { get; private set; }

        [DataMember]
        public string Type { get; private set; }

        [DataMember]
        public Length Diameter { get; private set; }

        [DataMember]
        public string Quality { get; private set; }
    }

    [Serializable]
    [DataContract]
    public class OpticsQuantified
    {
        /// <summary>
        /// The two Raw members are unitless System.Windows.Point pairs of doubles, unlike
        /// FullScanFieldOfView and BeamShift, whose coordinates are Length objects.
        /// </summary>
        [DataMember]
        public System.Windows.Point? GunTiltRaw { get; set; }

        [DataMember]
        public Voltage AccelerationVoltage { get; set; }

        [DataMember]
        public Voltage DecelerationVoltage { get; set; }

        [DataMember]
        public Current EmissionCurrent { get; set; }

        [DataMember]
        public Current BeamCurrent { get; set; }

        /// <summary>
        /// Null means unknown; readers must check HasValue before Value, and even then X and Y may
        /// be null Length references.
        /// </summary>
        [DataMember]
        public Point<Length>? FullScanFieldOfView { get; set; }

        [DataMember]
        public Length WorkingDistance { get; set; }

        [DataMember]
        public Length EucentricWorkingDistance { get; set; }

        [DataMember]
        public Point<Length>? BeamShift { get; set; }

        [DataMember]
        public bool SampleTiltCorrectionOn { get; set; }

        [DataMember]
        public Angle SamplePreTiltAngle { get; set; }

        [DataMember]
        public System.Windows.Point? StigmatorRaw { get; set; }

        [DataMember]
        public string OpticalMode { get; set; }

        [DataMember]
        public ObjectiveLensMode ObjectiveLensMode { get; set; }

        [DataMember]
        public bool CrossOverOn { get; set; }

        /// <summary>
        /// Starts empty rather than null for new instances.
        /// </summary>
        [DataMember]
        public List<ApertureQuantified> Apertures { get; set; } = new List<ApertureQuantified>();
    }

    [Serializable]
    [DataContract]
    public class ScanSettingsQuantified
    {
        [DataMember]
        public Time DwellTime { get; set; }

        /// <summary>
        /// ScanSize is a System.Drawing.Size in whole pixels, not a quantity; the ints below
        /// default to 0.
        /// </summary>
        [DataMember]
        public Size ScanSize { get; set; }

        [DataMember]
        public bool MainsLockOn { get; set; }

        [DataMember]
        public Time LineTime { get; set; }

        [DataMember]
        public int LineIntegrationCount { get; set; }

        [DataMember]
        public int LineInterlacing { get; set; }

        [DataMember]
        public Time FrameTime { get; set; }

        [DataMember]
        public Angle ScanRotation { get; set; }
    }

    [Serializable]
    [DataContract]
    public class VacuumPropertiesQuantified
    {
        [DataMember]
        public Pressure SamplePressure { get; set; }

        [DataMember]
        public VacuumMode VacuumMode { get; set; }

        [DataMember]
        public Pressure ProjectionChamberPressure { get; set; }
    }

    [Serializable]
    [DataContract]
    public class ScanningDetectorQuantified
    {
        [DataMember]
        public string DetectorName { get; set; }

        [DataMember]
        public string DetectorType { get; set; }

        [DataMember]
        public string Signal { get; set; }

        /// <summary>
        /// Gain and EnhancedGain are unitless Magnitude factors, whereas Offset is a voltage.
        /// </summary>
        [DataMember]
        public Magnitude Gain { get; set; }

        [DataMember]
        public Voltage Offset { get; set; }

        [DataMember]
        public Magnitude EnhancedGain { get; set; }

        [DataMember]
        public Voltage GridVoltage { get; set; }

        [DataMember]
        public Voltage SuctionTubeVoltage { get; set; }

        [DataMember]
        public Voltage FrontEndVoltage { get; set; }
    }

    [Serializable]
    [DataContract]
    public class GisQuantified
    {
        public GisQuantified(string name, NeedleState needleState, string gas)
        {
            this.Name = name;
            this.NeedleState = needleState;
            this.Gas = gas;
        }

        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        public NeedleState NeedleState { get; private set; }

        [DataMember]
        public string Gas { get; private set; }
    }

    [Serializable]
    [DataContract]
    public class BinaryResultQuantified
    {
        /// <summary>
        /// AcquisitionUnit and CompositionType are fixed here, while FilterType can be changed
        /// later; FilterFrameCount and Gamma start at 0.
        /// </summary>
        public BinaryResultQuantified(AcquisitionUnit acqisitionUnit, CompositionType compositionType, string filterType)
        {
            this.AcquisitionUnit = acqisitionUnit;
            this.CompositionType = compositionType;
            this.FilterType = filterType;
        }

        [DataMember]
        public AcquisitionUnit AcquisitionUnit { get; private set; }

        [DataMember]
        public CompositionType CompositionType { get; private set; }

        [DataMember]
        public string FilterType { get; set; }

        [DataMember]
        public int FilterFrameCount { get; set; }

        /// <summary>
        /// Typed as Point&lt;Quantity&gt;, so either coordinate may hold any Quantity subclass;
        /// reading it back relies on the KnownType list on Quantity.
        /// </summary>
        [DataMember]
        public Point<Quantity>? PixelSize { get; set; }

        [DataMember]
        public double Gamma { get; set; }
    }
}
