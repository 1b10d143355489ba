/*
 * Runs one round trip of an annotated 16-bit image through both file formats. Main fills a 64 × 48
 * grey RawImage with a known ramp and builds an instrument memento with MakeMemento. It wraps
 * pixels, memento, converted metadata and INI text in one AdornedImage, then saves and reloads it
 * as TIFF and as OPC. Print takes each reloaded image and writes out its pixel samples, quantified
 * metadata, memento keys, INI text and validity flag, so the two outputs can be compared with what
 * went in.
 */
namespace Rendario.Imaging.Example
{
    using System;
    using System.IO;
    using Rendario.Common.Metadata;
    using Rendario.Imaging.IO;

    /// <summary>
    /// Makes a 16-bit grey image and an instrument memento, saves them as a TIFF and as an OPC package
    /// into the folder given on the command line, loads both back and prints what came back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly one argument, the output folder, is accepted; anything else prints usage and
            // exits with code 2 instead of 0.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Rendario.Imaging.Example OUTPUT_FOLDER");
                return 2;
            }
            // Creates the folder and any missing parents; an existing folder is left as it is.
            Directory.CreateDirectory(args[0]);

            var raw = new RawImage(64, 48, RawImage.Encoding.Luminance, 16, RawImage.Access.ReadWrite);
            var pixels = raw.GetWriteAccess<ushort>();
            for (int y = 0; y < 48; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Indexing is [row, column]. The largest value, at x = 63 and y = 47, is 63000
                    // + 470 = 63470, below the ushort limit of 65535, so the cast never wraps;
                    // since 10 × y stays under 1000, every pixel value is distinct.
                    pixels[y, x] = (ushort)(1000 * x + 10 * y);
                }
            }

            var memento = new Memento(MakeMemento());
            var metadata = Memento.ConvertToMetadata(memento);
            // CRLF-separated INI text; Print shows it on one line with each line break replaced by
            // a bar.
            var ini = "[User]\r\nUser=operator\r\n[Beam]\r\nHV=5000\r\n";
            var image = new AdornedImage(raw, memento, metadata, ini);

            var tif = Path.Combine(args[0], "example.tif");
            var opc = Path.Combine(args[0], "example.opc");
            AdornedImageIO.Save(tif, image);
            AdornedImageIO.SaveOpc(opc, image);

            Print(tif, AdornedImageIO.Load(tif));
            Print(opc, AdornedImageIO.LoadOpc(opc));
            return 0;
        }

        /// <summary>
        /// What an electron microscope knows of an image: the view, the system and the electron beam.
        /// </summary>
        private static MementoItemCollection MakeMemento()
        {
            var view = new MementoItemSection();
            view.AddItem("ActiveBeam", MementoItemUnit.MementoItemUnitScalar, "Electron");
            view.AddItem("UserName", MementoItemUnit.MementoItemUnitScalar, "operator");

            var system = new MementoItemSection();
            system.AddItem("SystemType", MementoItemUnit.MementoItemUnitScalar, "Rendario SEM 3");

            // This 1.28e-5 by 0.96e-5 m field keeps the 4:3 ratio of the 64 × 48 image, giving 0.2
            // µm per pixel in both directions.
            var scanField = new MementoItemSection();
            scanField.AddItem("Width", MementoItemUnit.MementoItemUnitMeter, 1.28e-5);
            scanField.AddItem("Height", MementoItemUnit.MementoItemUnitMeter, 0.96e-5);

            var ebeam = new MementoItemSection();
            ebeam.AddItem("HighVoltage", MementoItemUnit.MementoItemUnitVolt, 5000.0);
            ebeam.AddItem("WorkingDistance", MementoItemUnit.MementoItemUnitMeter, 0.004);
            ebeam.AddItem("DwellTime", MementoItemUnit.MementoItemUnitSecond, 1e-6);
            // ScanField nests inside EBeam, so the memento is a tree of sections, not a flat list.
            ebeam.AddSection("ScanField", scanField);

            var collection = new MementoItemCollection();
            collection.AddSection("View", view);
            collection.AddSection("System", system);
            collection.AddSection("EBeam", ebeam);
            return collection;
        }

        private static void Print(string path, AdornedImage image)
        {
            var pixels = image.Image.GetReadAccess<ushort>();
            Console.WriteLine(path);
            // The expected samples are [0, 0] = 0, [10, 20] = 20 × 1000 + 10 × 10 = 20100 and [47,
            // 63] = 63470, for both files.
            Console.WriteLine($"  size {image.Image.Size.Width} x {image.Image.Size.Height}, pixels [0, 0] = {pixels[0, 0]}, [10, 20] = {pixels[10, 20]}, [47, 63] = {pixels[47, 63]}");
            // Only MetadataQuantified is printed in detail; every section and nullable field read
            // below must be present, since a null one throws.
            if (image.Metadata is MetadataQuantified metadata)
            {
                Console.WriteLine($"  metadata: high voltage {metadata.Optics.AccelerationVoltage.Value} V, working distance {metadata.Optics.WorkingDistance.Value} m, " +
                    $"scan field {metadata.Optics.FullScanFieldOfView.Value.X.Value} x {metadata.Optics.FullScanFieldOfView.Value.Y.Value} m, " +
                    $"dwell time {metadata.ScanSettings.DwellTime.Value} s, user {metadata.Core.UserID}, instrument {metadata.Instrument.InstrumentModel}");
            }
            else
            {
                Console.WriteLine("  metadata: none");
            }
            // Prints the memento's item keys only, not their values.
            Console.WriteLine("  memento: " + string.Join(", ", image.Context.Items.Keys));
            Console.WriteLine("  INI text: " + image.ContextAsString.Replace("\r\n", " | "));
            Console.WriteLine("  IsValidRendarioImage: " + image.IsValidRendarioImage);
        }
    }
}
