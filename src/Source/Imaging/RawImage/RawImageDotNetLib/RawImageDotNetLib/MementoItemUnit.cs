/*
 * Each of the 35 members has an explicit value, running without gaps from 0 to 34: MementoSection,
 * then SI base units, further SI and area, volume and motion units, and electronvolt, atomic mass,
 * scalar and decibel. Code that stores these as integers depends on the numbers staying fixed, so
 * new units belong at the end.
 */
namespace Rendario.Imaging
{
    /// <summary>
    /// Units of the items in the microscope ini file like structure.
    /// </summary>
    public enum MementoItemUnit
    {
        /// <summary>
        /// Value 0, so a default or uninitialised MementoItemUnit reads as MementoSection.
        /// </summary>
        MementoSection = 0,
        MementoItemUnitMeter = 1,
        MementoItemUnitKilogram = 2,
        MementoItemUnitSecond = 3,
        MementoItemUnitAmpere = 4,
        MementoItemUnitKelvin = 5,
        MementoItemUnitMol = 6,
        MementoItemUnitCandela = 7,
        MementoItemUnitMeter2 = 8,
        MementoItemUnitMeter3 = 9,
        MementoItemUnitMeterPerSecond = 10,
        MementoItemUnitMeterPerSecond2 = 11,
        MementoItemUnitRadian = 12,
        MementoItemUnitHertz = 13,
        MementoItemUnitNewton = 14,
        MementoItemUnitPascal = 15,
        MementoItemUnitJoule = 16,
        MementoItemUnitWatt = 17,
        MementoItemUnitCoulomb = 18,
        MementoItemUnitVolt = 19,
        MementoItemUnitFarad = 20,
        MementoItemUnitOhm = 21,
        MementoItemUnitSiemens = 22,
        MementoItemUnitWeber = 23,
        MementoItemUnitTesla = 24,
        MementoItemUnitHenry = 25,
        MementoItemUnitLumen = 26,
        MementoItemUnitLux = 27,
        MementoItemUnitBecquerel = 28,
        MementoItemUnitGray = 29,
        MementoItemUnitSievert = 30,
        MementoItemUnitElectronVolt = 31,
        MementoItemUnitAtomicMass = 32,
        MementoItemUnitScalar = 33,
        MementoItemUnitDecibel = 34
    }
}
