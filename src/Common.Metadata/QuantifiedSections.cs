namespace Rendario.Common.Metadata
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using Rendario.Common.Quantities;

    [Serializable]
    public class CoreQuantified
    {
        public CoreQuantified(Guid id, string version, string productVersion)
        {
            this.ID = id;
            this.Version = version;
            this.ProductVersion = productVersion;
        }

        public Guid ID { get; }

        public string Version { get; }

        public string ProductVersion { get; }

        public string UserID { get; set; }
    }

    [Serializable]
    public class InstrumentQuantified
    {
        public InstrumentQuantified(string vendor, string instrumentID, string acquisitionServer)
        {
            this.Vendor = vendor;
            this.InstrumentID = instrumentID;
            this.AcquisitionServer = acquisitionServer;
        }

        public string Vendor { get; }

        public string InstrumentID { get; set; }

        public string AcquisitionServer { get; set; }

        public string AcquisitionServerVersion { get; set; }

        public string ControlSoftware { get; set; }

        public string ControlSoftwareVersion { get; set; }

        public string InstrumentClass { get; set; }

        public string InstrumentModel { get; set; }
    }

    [Serializable]
    public class AcquisitionQuantified
    {
        public AcquisitionQuantified(DateTime acquisitionStartDateTime)
        {
            this.AcquisitionStartDateTime = acquisitionStartDateTime;
        }

        public DateTime AcquisitionStartDateTime { get; }

        public DateTime AcquisitionDatetime { get; set; }

        public BeamType BeamType { get; set; }

        public SourceType SourceType { get; set; }
    }

    [Serializable]
    public struct TiltQuantified
    {
        public TiltQuantified(Angle alpha, Angle beta)
        {
            this.Alpha = alpha;
            this.Beta = beta;
        }

        public Angle Alpha { get; }

        public Angle Beta { get; }
    }

    [Serializable]
    public class StagePositionQuantified
    {
        public StagePositionQuantified(Length x, Length y, Length z, Angle rotation, TiltQuantified? tilt)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
            this.Rotation = rotation;
            this.Tilt = tilt;
        }

        public Length X { get; }

        public Length Y { get; }

        public Length Z { get; }

        public Angle Rotation { get; }

        public TiltQuantified? Tilt { get; }
    }

    [Serializable]
    public class StageSettingsQuantified
    {
        public StagePositionQuantified StagePosition { get; set; }

        public Temperature HolderTemperature { get; set; }
    }

    [Serializable]
    public class ApertureQuantified
    {
        public ApertureQuantified(int instanceIndex, string type, Length diameter, string quality)
        {
            this.InstanceIndex = instanceIndex;
            this.Type = type;
            this.Diameter = diameter;
            this.Quality = quality;
        }

        public int InstanceIndex { get; }

        public string Type { get; }

        public Length Diameter { get; }

        public string Quality { get; }
    }

    [Serializable]
    public class OpticsQuantified
    {
        public System.Windows.Point? GunTiltRaw { get; set; }

        public Voltage AccelerationVoltage { get; set; }

        public Voltage DecelerationVoltage { get; set; }

        public Current EmissionCurrent { get; set; }

        public Current BeamCurrent { get; set; }

        public Point<Length>? FullScanFieldOfView { get; set; }

        public Length WorkingDistance { get; set; }

        public Length EucentricWorkingDistance { get; set; }

        public Point<Length>? BeamShift { get; set; }

        public bool SampleTiltCorrectionOn { get; set; }

        public Angle SamplePreTiltAngle { get; set; }

        public System.Windows.Point? StigmatorRaw { get; set; }

        public string OpticalMode { get; set; }

        public ObjectiveLensMode ObjectiveLensMode { get; set; }

        public bool CrossOverOn { get; set; }

        public List<ApertureQuantified> Apertures { get; set; } = new List<ApertureQuantified>();
    }

    [Serializable]
    public class ScanSettingsQuantified
    {
        public Time DwellTime { get; set; }

        public Size ScanSize { get; set; }

        public bool MainsLockOn { get; set; }

        public Time LineTime { get; set; }

        public int LineIntegrationCount { get; set; }

        public int LineInterlacing { get; set; }

        public Time FrameTime { get; set; }

        public Angle ScanRotation { get; set; }
    }

    [Serializable]
    public class VacuumPropertiesQuantified
    {
        public Pressure SamplePressure { get; set; }

        public VacuumMode VacuumMode { get; set; }

        public Pressure ProjectionChamberPressure { get; set; }
    }

    [Serializable]
    public class ScanningDetectorQuantified
    {
        public string DetectorName { get; set; }

        public string DetectorType { get; set; }

        public string Signal { get; set; }

        public Magnitude Gain { get; set; }

        public Voltage Offset { get; set; }

        public Magnitude EnhancedGain { get; set; }

        public Voltage GridVoltage { get; set; }

        public Voltage SuctionTubeVoltage { get; set; }

        public Voltage FrontEndVoltage { get; set; }
    }

    [Serializable]
    public class GisQuantified
    {
        public GisQuantified(string name, NeedleState needleState, string gas)
        {
            this.Name = name;
            this.NeedleState = needleState;
            this.Gas = gas;
        }

        public string Name { get; }

        public NeedleState NeedleState { get; }

        public string Gas { get; }
    }

    [Serializable]
    public class BinaryResultQuantified
    {
        public BinaryResultQuantified(AcquisitionUnit acqisitionUnit, CompositionType compositionType, string filterType)
        {
            this.AcquisitionUnit = acqisitionUnit;
            this.CompositionType = compositionType;
            this.FilterType = filterType;
        }

        public AcquisitionUnit AcquisitionUnit { get; }

        public CompositionType CompositionType { get; }

        public string FilterType { get; set; }

        public int FilterFrameCount { get; set; }

        public Point<Quantity>? PixelSize { get; set; }

        public double Gamma { get; set; }
    }
}
