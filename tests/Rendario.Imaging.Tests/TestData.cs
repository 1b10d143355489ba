/*
 * Provides what the tests share: unique temporary file paths, a copy of an image's pixels that
 * xUnit can compare as an array, nested memento sections built from name and value pairs, and an
 * electron-beam memento together with the metadata values it must map to.
 */
namespace Rendario.Imaging.Tests
{
    using System;
    using System.IO;
    using Rendario.Common.Metadata;
    using Xunit;

    /// <summary>
    /// Inputs the tests share: an electron-beam memento and the metadata it maps to.
    /// </summary>
    internal static class TestData
    {
        /// <summary>
        /// A fixed value, so View.Date in the memento and the metadata's acquisition time can be
        /// compared exactly after a round trip.
        /// </summary>
        public static readonly DateTime Date = new DateTime(2026, 3, 4, 5, 6, 7);

        public static string TempPath(string extension)
        {
            // A Guid in format N is 32 hex digits with no hyphens, giving each call its own file
            // name in the system temp folder.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>
        /// The pixels through the image's own accessor, row by row.
        /// </summary>
        public static T[,] Pixels<T>(RawImage image)
        {
            var access = image.GetReadAccess<T>();
            // Sized height by width because the accessor, like this copy, is indexed row first,
            // then column.
            var pixels = new T[image.Size.Height, image.Size.Width];
            for (int y = 0; y < image.Size.Height; y++)
            {
                for (int x = 0; x < image.Size.Width; x++)
                {
                    pixels[y, x] = access[y, x];
                }
            }
            return pixels;
        }

        public static MementoItemSection Section(params (string Name, object Value)[] items)
        {
            var section = new MementoItemSection();
            foreach (var item in items)
            {
                // A value that is itself a section is added as a nested section and anything else
                // as a scalar, so nested calls build a tree; for example Section(("Scan",
                // Section(("Width", 1.5e-5)))) gives Scan as a section holding the scalar Width.
                if (item.Value is MementoItemSection nested)
                    section.AddSection(item.Name, nested);
                else
                    section.AddItem(item.Name, MementoItemUnit.MementoItemUnitScalar, item.Value);
            }
            return section;
        }

        /// <summary>
        /// An electron-beam memento; its IBeam section comes after EBeam with other values, which must not be used.
        /// </summary>
        public static MementoItemCollection ElectronMemento()
        {
            var collection = new MementoItemCollection();
            collection.AddSection("View", Section(("ActiveBeam", "Electron"), ("UserName", "operator"), ("Date", Date)));
            collection.AddSection("System", Section(("SystemType", "Rendario SEM 3")));
            // Each value here differs from the others and from IBeam's 30000 and 0.016, so a value
            // taken from the wrong item, or with X and Y swapped, fails AssertElectronMetadata.
            collection.AddSection("EBeam", Section(
                ("HighVoltage", 5000.0),
                ("ScanField", Section(("Width", 1.2e-5), ("Height", 0.8e-5))),
                ("WorkingDistance", 0.004),
                ("Shift", Section(("X", 1e-7), ("Y", -2e-7))),
                ("Position", Section(("X", 0.01), ("Tilt", 0.5))),
                ("Resolution", Section(("X", 1024), ("Y", 768))),
                ("DwellTime", 3e-6),
                ("PixelSize", Section(("Width", 1.17e-8), ("Height", 1.04e-8)))));
            collection.AddSection("Detectors", Section(("Name", "ETD")));
            // The port's section name, Port1, becomes the gas injection system's name and its Port
            // value the gas.
            collection.AddSection("GIS", Section(("Port1", Section(("Port", "Platinum")))));
            collection.AddSection("IBeam", Section(("HighVoltage", 30000.0), ("WorkingDistance", 0.016)));
            return collection;
        }

        /// <summary>
        /// Checks what ElectronMemento must map to: EBeam values go to Optics, ScanSettings and
        /// BinaryResult, EBeam's Position to StageSettings, View and System to Core, Instrument and
        /// Acquisition, and Detectors and GIS to single-entry lists.
        /// </summary>
        public static void AssertElectronMetadata(MetadataQuantified metadata)
        {
            Assert.Equal(5000.0, metadata.Optics.AccelerationVoltage.Value);
            Assert.Equal(1.2e-5, metadata.Optics.FullScanFieldOfView.Value.X.Value);
            Assert.Equal(0.8e-5, metadata.Optics.FullScanFieldOfView.Value.Y.Value);
            Assert.Equal(0.004, metadata.Optics.WorkingDistance.Value);
            Assert.Equal(1e-7, metadata.Optics.BeamShift.Value.X.Value);
            Assert.Equal(-2e-7, metadata.Optics.BeamShift.Value.Y.Value);
            Assert.Equal(0.01, metadata.StageSettings.StagePosition.X.Value);
            Assert.Equal(0.5, metadata.StageSettings.StagePosition.Tilt.Value.Alpha.Value);
            Assert.Equal(new System.Drawing.Size(1024, 768), metadata.ScanSettings.ScanSize);
            Assert.Equal(3e-6, metadata.ScanSettings.DwellTime.Value);
            Assert.Equal("ETD", Assert.Single(metadata.Detectors).DetectorName);
            var gis = Assert.Single(metadata.GasInjectionSystems);
            Assert.Equal("Port1", gis.Name);
            Assert.Equal("Platinum", gis.Gas);
            Assert.Equal(1.17e-8, metadata.BinaryResult.PixelSize.Value.X.Value);
            Assert.Equal(1.04e-8, metadata.BinaryResult.PixelSize.Value.Y.Value);
            Assert.Equal("operator", metadata.Core.UserID);
            Assert.Equal("Rendario SEM 3", metadata.Instrument.InstrumentModel);
            Assert.Equal(Date, metadata.Acquisition.AcquisitionDatetime);
            // The beam type follows View.ActiveBeam, here Electron.
            Assert.Equal(BeamType.ElectronBeam, metadata.Acquisition.BeamType);
        }
    }
}
