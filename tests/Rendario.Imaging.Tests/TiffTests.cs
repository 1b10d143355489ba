/*
 * Checks saving and loading adorned images as TIFF: pixels and encoding for 8-bit, 16-bit and
 * float images, the memento, metadata and text kept with them, choice of format by file extension,
 * the IsValidRendarioImage flag for changed or foreign files, refusal of compressed and big-endian
 * files, and metadata rebuilt from the memento. Foreign and refused files are written with LibTiff
 * directly or as raw bytes.
 */
namespace Rendario.Imaging.Tests
{
    using System;
    using System.IO;
    using BitMiracle.LibTiff.Classic;
    using Rendario.Common.Metadata;
    using Rendario.Imaging.IO;
    using Xunit;

    public class TiffTests
    {
        /// <summary>
        /// Builds a 7 by 5 image with a distinct value per pixel: 30 * x + y for 8 bits (largest
        /// 184), 9000 * x + y for 16 bits (largest 54004), and x - 0.25 * y for any other depth,
        /// which the tests use for 32-bit float.
        /// </summary>
        private static RawImage Gradient(RawImage.Encoding encoding, int bits)
        {
            var image = new RawImage(7, 5, encoding, bits, RawImage.Access.ReadWrite);
            for (int y = 0; y < 5; y++)
            {
                for (int x = 0; x < 7; x++)
                {
                    if (bits == 8)
                        image.GetWriteAccess<byte>()[y, x] = (byte)(30 * x + y);
                    else if (bits == 16)
                        image.GetWriteAccess<ushort>()[y, x] = (ushort)(9000 * x + y);
                    else
                        image.GetWriteAccess<float>()[y, x] = x - 0.25f * y;
                }
            }
            return image;
        }

        [Fact]
        public void SaveThenLoad_KeepsPixelsMetadataMementoAndIniText()
        {
            var path = TestData.TempPath(".tif");
            var memento = new Memento(TestData.ElectronMemento());
            // The memento, the metadata converted from it and the INI-style text are all passed,
            // so the file must carry each of them.
            var saved = new AdornedImage(Gradient(RawImage.Encoding.Luminance, 16), memento, Memento.ConvertToMetadata(memento), "[User]\r\nUser=operator\r\n");

            AdornedImageIO.Save(path, saved);
            var loaded = AdornedImageIO.Load(path);

            Assert.Equal(TestData.Pixels<ushort>(saved.Image), TestData.Pixels<ushort>(loaded.Image));
            Assert.Equal(RawImage.Encoding.Luminance, loaded.Image.Descriptor.Encoding);
            TestData.AssertElectronMetadata((MetadataQuantified)loaded.Metadata);
            // The memento's section names must come back in the same order.
            Assert.Equal(memento.Items.Keys, loaded.Context.Items.Keys);
            Assert.Equal("[User]\r\nUser=operator\r\n", loaded.ContextAsString);
            Assert.True(loaded.IsValidRendarioImage);
            // Reads the tags with LibTiff to check that the file is an ordinary TIFF of the saved
            // size and depth.
            using (var tiff = Tiff.Open(path, "r"))
            {
                Assert.Equal(7, tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt());
                Assert.Equal(5, tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt());
                Assert.Equal(16, tiff.GetField(TiffTag.BITSPERSAMPLE)[0].ToInt());
            }

            // An 8-bit image of the Unsigned encoding loads back as Luminance; with no memento or
            // metadata, Metadata is null and the text is empty rather than null.
            var grey = Gradient(RawImage.Encoding.Unsigned, 8);
            AdornedImageIO.Save(path, new AdornedImage(grey));
            loaded = AdornedImageIO.Load(path);
            Assert.Equal(TestData.Pixels<byte>(grey), TestData.Pixels<byte>(loaded.Image));
            Assert.Equal(RawImage.Encoding.Luminance, loaded.Image.Descriptor.Encoding);
            Assert.Null(loaded.Metadata);
            Assert.Equal(string.Empty, loaded.ContextAsString);

            // Float pixels must keep their encoding and exact values, including negative ones such
            // as -1 at x 0, y 4.
            var floats = Gradient(RawImage.Encoding.Float, 32);
            AdornedImageIO.Save(path, new AdornedImage(floats));
            loaded = AdornedImageIO.Load(path);
            Assert.Equal(TestData.Pixels<float>(floats), TestData.Pixels<float>(loaded.Image));
            Assert.Equal(RawImage.Encoding.Float, loaded.Image.Descriptor.Encoding);
        }

        [Fact]
        public void ByExtension_TakesTifAndTiffAndRefusesOtherPaths()
        {
            var image = new AdornedImage(Gradient(RawImage.Encoding.Luminance, 8));
            // The extension match ignores case, so .TIFF is taken like .tif.
            foreach (var extension in new[] { ".tif", ".TIFF" })
            {
                var path = TestData.TempPath(extension);
                AdornedImageIO.Save(path, image, AdornedImageIO.ImageFormat.ByExtension);
                Assert.Equal(TestData.Pixels<byte>(image.Image), TestData.Pixels<byte>(AdornedImageIO.Load(path, AdornedImageIO.ImageFormat.ByExtension).Image));
            }

            var bmp = TestData.TempPath(".bmp");
            Assert.Throws<NotSupportedException>(() => AdornedImageIO.Save(bmp, image, AdornedImageIO.ImageFormat.ByExtension));
            // An empty path has no extension and is refused the same way as .bmp.
            Assert.Throws<NotSupportedException>(() => AdornedImageIO.Save(string.Empty, image, AdornedImageIO.ImageFormat.ByExtension));
            Assert.Throws<NotSupportedException>(() => AdornedImageIO.Load(bmp, AdornedImageIO.ImageFormat.ByExtension));
            Assert.Throws<NotSupportedException>(() => AdornedImageIO.Load(string.Empty, AdornedImageIO.ImageFormat.ByExtension));
        }

        [Fact]
        public void IsValidRendarioImage_IsFalseForChangedPixelsAndForeignFiles()
        {
            var path = TestData.TempPath(".tif");
            AdornedImageIO.Save(path, new AdornedImage(Gradient(RawImage.Encoding.Luminance, 8)));
            var bytes = File.ReadAllBytes(path);
            // With the pixels starting at offset 8, this flips pixel 10, row 1 column 3, whose
            // value 30 * 3 + 1 = 91 becomes 91 ^ 255 = 164; the file still loads, but the flag
            // must turn false.
            bytes[8 + 10] ^= 0xFF; // the pixels start right after the header
            File.WriteAllBytes(path, bytes);
            Assert.False(AdornedImageIO.Load(path).IsValidRendarioImage);

            var foreign = Gradient(RawImage.Encoding.Luminance, 8);
            // Buffer.BlockCopy copies the 7 by 5 array in its row-major order, so row y starts at
            // offset y * 7, which each WriteScanline call passes.
            var rows = new byte[35];
            Buffer.BlockCopy(TestData.Pixels<byte>(foreign), 0, rows, 0, 35);
            using (var tiff = Tiff.Open(path, "w"))
            {
                tiff.SetField(TiffTag.IMAGEWIDTH, 7);
                tiff.SetField(TiffTag.IMAGELENGTH, 5);
                tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                tiff.SetField(TiffTag.COMPRESSION, Compression.NONE);
                // Two rows per strip spreads the five rows over three strips, which Load must
                // join.
                tiff.SetField(TiffTag.ROWSPERSTRIP, 2);
                for (int y = 0; y < 5; y++)
                {
                    tiff.WriteScanline(rows, y * 7, y, 0);
                }
            }
            var loaded = AdornedImageIO.Load(path);
            Assert.Equal(TestData.Pixels<byte>(foreign), TestData.Pixels<byte>(loaded.Image));
            // A file written by LibTiff alone loads its pixels but is not flagged valid.
            Assert.False(loaded.IsValidRendarioImage);
        }

        [Fact]
        public void Load_RefusesCompressedAndBigEndianFiles()
        {
            var path = TestData.TempPath(".tif");
            using (var tiff = Tiff.Open(path, "w"))
            {
                tiff.SetField(TiffTag.IMAGEWIDTH, 4);
                tiff.SetField(TiffTag.IMAGELENGTH, 1);
                tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                // LZW-compressed strips must be refused with NotSupportedException.
                tiff.SetField(TiffTag.COMPRESSION, Compression.LZW);
                tiff.WriteScanline(new byte[] { 1, 2, 3, 4 }, 0);
            }
            Assert.Throws<NotSupportedException>(() => AdornedImageIO.Load(path));

            // Eight bytes with only a header, in the byte order the test name calls big-endian;
            // Load must refuse it with NotSupportedException as well.
            File.WriteAllBytes(path, new byte[] { (byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8 });
            Assert.Throws<NotSupportedException>(() => AdornedImageIO.Load(path));
        }

        [Fact]
        public void Load_RebuildsMetadataFromTheMementoWhereThereIsNone()
        {
            var path = TestData.TempPath(".tif");
            // Saved with a memento but no metadata, so the metadata checked after loading can only
            // come from the memento.
            AdornedImageIO.Save(path, new AdornedImage(Gradient(RawImage.Encoding.Luminance, 8), new Memento(TestData.ElectronMemento())));

            var loaded = AdornedImageIO.Load(path);

            TestData.AssertElectronMetadata((MetadataQuantified)loaded.Metadata);
            Assert.True(loaded.IsValidRendarioImage);
        }
    }
}
