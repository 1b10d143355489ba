/*
 * Round-trips RawImage pixels through an OPC package, TIFF, System.Drawing bitmaps and
 * DataContractSerializer, and compares every pixel with the original through TestData.Pixels. The
 * OPC test also opens the package directly to check its part names.
 */
namespace Rendario.Imaging.Tests
{
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.IO.Packaging;
    using System.Runtime.Serialization;
    using Rendario.Common.Imaging.Interfaces;
    using Rendario.Imaging.IO;
    using Xunit;

    public class RawImageTests
    {
        /// <summary>
        /// Builds a 6 by 4 16-bit image where the value 10000 * x + y makes each pixel distinct, so
        /// swapped rows or columns show; the largest, 50003 at x 5, y 3, still fits a ushort.
        /// </summary>
        private static RawImage Gradient16()
        {
            var image = new RawImage(6, 4, RawImage.Encoding.Luminance, 16, RawImage.Access.ReadWrite);
            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 6; x++)
                {
                    // The accessor is indexed row first, then column.
                    image.GetWriteAccess<ushort>()[y, x] = (ushort)(10000 * x + y);
                }
            }
            return image;
        }

        [Fact]
        public void Opc_SaveThenLoad_KeepsPixelsMementoAndText()
        {
            var path = TestData.TempPath(".opc");
            // The text holds CRLF line breaks and a micro sign, so the text part must keep its
            // characters and line ends exactly.
            var saved = new AdornedImage(Gradient16(), new Memento(TestData.ElectronMemento())) { ContextAsString = "[User]\r\nUser=operator\r\nPixel=1 \u00b5m\r\n" };

            AdornedImageIO.SaveOpc(path, saved);
            var loaded = AdornedImageIO.LoadOpc(path);

            Assert.Equal(TestData.Pixels<ushort>(saved.Image), TestData.Pixels<ushort>(loaded.Image));
            Assert.Equal(saved.Context.Items.Keys, loaded.Context.Items.Keys);
            var scanField = (MementoItemSection)((MementoItemSection)loaded.Context.Items["EBeam"].Value)["ScanField"].Value;
            Assert.Equal(1.2e-5, scanField["Width"].Value);
            Assert.Equal(saved.ContextAsString, loaded.ContextAsString);
            using (var package = Package.Open(path, FileMode.Open, FileAccess.Read))
            {
                // Each of these parts must exist in the saved package; the assertion message names
                // the part that is missing.
                foreach (var part in new[] { "/Version.xml", "/Image.bin", "/Context/Context.xml", "/Context/Context.txt" })
                {
                    Assert.True(package.PartExists(new System.Uri(part, System.UriKind.Relative)), part);
                }
            }
        }

        [Theory]
        [InlineData(PixelFormat.Format24bppRgb)]
        [InlineData(PixelFormat.Format32bppArgb)]
        public void AdornedBitmap_KeepsColoursThroughRawImageAndTiff(PixelFormat format)
        {
            // The third colour has alpha 128 only for the 32-bit ARGB format, since a 24-bit RGB
            // bitmap has no alpha to keep; only row 1 is set.
            var colours = new[] { Color.FromArgb(255, 200, 10, 30), Color.FromArgb(255, 5, 250, 60), Color.FromArgb(format == PixelFormat.Format24bppRgb ? 255 : 128, 20, 40, 220) };
            var bitmap = new Bitmap(3, 2, format);
            for (int x = 0; x < 3; x++)
            {
                bitmap.SetPixel(x, 1, colours[x]);
            }
            IMicroscopeImageQuantified adorned = new AdornedBitmap(bitmap, null);
            var path = TestData.TempPath(".tif");

            // The RawImage is taken before saving, so the conversion from the bitmap is checked on
            // its own as well as after the TIFF round trip.
            var raw = adorned.Image;
            AdornedImageIO.Save(path, adorned);
            var loaded = AdornedImageIO.Load(path).Image;
            // Assigning the loaded RawImage through the interface must update the class's own
            // Bitmap, which the last assertion reads through GetPixel.
            adorned.Image = loaded;

            for (int x = 0; x < 3; x++)
            {
                Assert.Equal(colours[x], raw.GetReadAccess<Color>()[1, x]);
                Assert.Equal(colours[x], loaded.GetReadAccess<Color>()[1, x]);
                // Comparing ToArgb checks only the colour value, not the other state a Color
                // carries.
                Assert.Equal(colours[x].ToArgb(), ((AdornedBitmap)adorned).Image.GetPixel(x, 1).ToArgb());
            }
        }

        [Fact]
        public void Luminance8_BecomesAGreyIndexedBitmapAndBack()
        {
            var grey = new RawImage(3, 2, RawImage.Encoding.Luminance, 8, RawImage.Access.ReadWrite);
            // Only row 1, column 2 is set; the bitmap's GetPixel takes x then y, so the same pixel
            // is read as GetPixel(2, 1).
            grey.GetWriteAccess<byte>()[1, 2] = 200;

            var bitmap = grey.ToBitmap();

            // An 8-bit luminance image becomes an indexed bitmap whose palette turns the value 200
            // into the grey 200, 200, 200.
            Assert.Equal(PixelFormat.Format8bppIndexed, bitmap.PixelFormat);
            Assert.Equal(Color.FromArgb(200, 200, 200).ToArgb(), bitmap.GetPixel(2, 1).ToArgb());
            Assert.Equal(TestData.Pixels<byte>(grey), TestData.Pixels<byte>(new RawImage(bitmap)));
        }

        [Fact]
        public void DataContractSerializer_KeepsAdornedImagePixels()
        {
            var saved = new AdornedImage(Gradient16(), null, "[User]");
            var serializer = new DataContractSerializer(typeof(AdornedImage));
            var stream = new MemoryStream();

            serializer.WriteObject(stream, saved);
            stream.Position = 0;
            var loaded = (AdornedImage)serializer.ReadObject(stream);

            Assert.Equal(TestData.Pixels<ushort>(saved.Image), TestData.Pixels<ushort>(loaded.Image));
            // Row 3, column 5 is the last pixel: 10000 * 5 + 3 = 50003.
            Assert.Equal(10000 * 5 + 3, loaded.Image.GetReadAccess<ushort>()[3, 5]);
            Assert.Equal("[User]", loaded.ContextAsString);
        }
    }
}
