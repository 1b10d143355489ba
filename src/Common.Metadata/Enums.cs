/*
 * Named choices stored in the quantified metadata sections: beam and source of an acquisition,
 * lens and vacuum modes, and the values used for binary results and gas needles. AcquisitionUnit,
 * CompositionType and NeedleState each have a single member.
 */
namespace Rendario.Common.Metadata
{
    public enum BeamType
    {
        None,
        ElectronBeam,
        IonBeam,
        InfraredBeam,
        IonOpticalBeam,
        ElectronInfraredBeam
    }

    public enum SourceType
    {
        Unknown,
        FieldEmission,
        Schottky,
        Tungsten,
        LaB6,
        Gallium,
        Plasma
    }

    public enum ObjectiveLensMode
    {
        Unknown,
        FieldFree,
        Immersion
    }

    public enum VacuumMode
    {
        Unknown,
        HighVacuum,
        LowVacuum,
        Environmental
    }

    public enum AcquisitionUnit
    {
        Undefined
    }

    public enum CompositionType
    {
        LM
    }

    public enum NeedleState
    {
        NotCommected
    }
}
