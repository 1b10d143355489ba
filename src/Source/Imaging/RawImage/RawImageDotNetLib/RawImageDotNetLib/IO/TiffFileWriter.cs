/*
 * Builds a TIFF in one pass through a FileStream. It writes an 8-byte header with a placeholder
 * IFD offset, the packed pixels as one strip at offset 8, a one-entry Exif IFD holding the
 * watermark of those pixels, and then the main IFD that points to both. WriteIfd lays out values
 * too large for an entry after their IFD, and the main IFD's position is patched into the header
 * last.
 */
namespace Rendario.Imaging.IO
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;

    /// <summary>
    /// Writes a RawImage as an uncompressed little-endian TIFF in one strip, with Rendario's private tags
    /// and watermark as RendarioTiffHelper places them.
    /// </summary>
    public class TiffFileWriter : IDisposable
    {
        #region Tags

        /// <summary>
        /// TiffFileReader looks up these same constants, so changing one changes what both sides
        /// read and write.
        /// </summary>
        internal const int ExifTag = 34665;
        internal const int XtTag = 34682;
        internal const int XmlTag = 34683;
        internal const int XlTag = 34684;
        internal const int WatermarkTag = 42016;

        #endregion Tags

        private readonly FileStream stream;

        public TiffFileWriter(string path)
        {
            this.stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        }

        /// <summary>
        /// Metadata as XML (tag 34683)
        /// </summary>
        public string RendarioXmlPrivateData { get; set; }

        /// <summary>
        /// Metadata as INI text (tag 34682)
        /// </summary>
        public string RendarioXtPrivateData { get; set; }

        /// <summary>
        /// Memento context (tag 34684)
        /// </summary>
        public string RendarioXlPrivateData { get; set; }

        /// <summary>
        /// Writes grey 8 or 16 bit (Luminance or Unsigned), float 32 and colour of 8 bits a channel.
        /// </summary>
        public void Write(RawImage image)
        {
            // BGR and BGRA are reordered first because the file declares RGB order.
            if (image.Descriptor.Encoding == RawImage.Encoding.BGR)
                image = image.ConvertColor(RawImage.Encoding.RGB);
            else if (image.Descriptor.Encoding == RawImage.Encoding.BGRA)
                image = image.ConvertColor(RawImage.Encoding.RGBA);

            var d = image.Descriptor;
            var colour = d.Encoding == RawImage.Encoding.RGB || d.Encoding == RawImage.Encoding.RGBA;
            // Colour samples are bytes per pixel, such as 32 / 8 = 4 for RGBA; grey is one sample
            // holding all the bits.
            var samples = colour ? d.Bits / 8 : 1;
            var pixels = image.PackedPixels();

            var writer = new BinaryWriter(this.stream);
            // Bytes 4 to 7 stay zero until the main IFD's offset is known.
            writer.Write(new byte[] { (byte)'I', (byte)'I', 42, 0, 0, 0, 0, 0 });
            writer.Write(pixels);

            // Written first so that its offset can go into the main IFD's Exif entry.
            var exifOffset = WriteIfd(writer, new SortedDictionary<int, Entry> { [WatermarkTag] = Ascii(WaterMark(pixels)) });
            // Tag 258 repeats bits per sample once per sample, for example 8, 8, 8 for 24-bit RGB;
            // 273 = 8 is where the pixels were written, and 278 = height keeps the image in one
            // strip.
            var ifd = new SortedDictionary<int, Entry>
            {
                [256] = Long((uint)d.Width),
                [257] = Long((uint)d.Height),
                [258] = Short(Enumerable.Repeat((ushort)(d.Bits / samples), samples).ToArray()),
                [259] = Short(1),
                [262] = Short(colour ? (ushort)2 : (ushort)1),
                [273] = Long(8),
                [277] = Short((ushort)samples),
                [278] = Long((uint)d.Height),
                [279] = Long((uint)pixels.Length),
                [ExifTag] = Long(exifOffset)
            };
            // With four samples the last is marked as unassociated alpha, ExtraSamples value 2.
            if (samples == 4)
                ifd[338] = Short(2);
            // SampleFormat 3 marks IEEE floating point, which TiffFileReader maps back to Float.
            if (d.Encoding == RawImage.Encoding.Float)
                ifd[339] = Short(3);
            foreach (var text in new[] { (XtTag, this.RendarioXtPrivateData), (XmlTag, this.RendarioXmlPrivateData), (XlTag, this.RendarioXlPrivateData) })
            {
                // Null or empty text gets no tag, so the reader returns null for it.
                if (!string.IsNullOrEmpty(text.Item2))
                    ifd[text.Item1] = Ascii(text.Item2);
            }

            // SortedDictionary keeps entries in ascending tag order, as TIFF requires.
            var ifdOffset = WriteIfd(writer, ifd);
            writer.Seek(4, SeekOrigin.Begin);
            writer.Write(ifdOffset);
            // The BinaryWriter is not disposed, so the stream stays open until Close or Dispose.
            writer.Flush();
        }

        public void Close()
        {
            this.stream.Close();
        }

        public void Dispose()
        {
            this.stream.Dispose();
        }

        /// <summary>
        /// GetWaterMark's scheme: MD5 of "Rendario Company" followed by the pixel bytes.
        /// </summary>
        internal static string WaterMark(byte[] pixels)
        {
            // The result text comes from ByteArrayToString, and TiffFileReader compares it as a
            // string, so both sides depend on that same formatting.
            using (var hasher = MD5.Create())
            {
                var prefix = System.Text.Encoding.UTF8.GetBytes("Rendario Company");
                hasher.TransformBlock(prefix, 0, prefix.Length, null, 0);
                hasher.TransformFinalBlock(pixels, 0, pixels.Length);
                return RendarioTiffHelper.ByteArrayToString(hasher.Hash);
            }
        }

        #region IFD

        /// <summary>
        /// Type is the TIFF field type (2 ASCII, 3 SHORT, 4 LONG), Count is the number of values
        /// (bytes for ASCII) and Data holds their raw bytes.
        /// </summary>
        private struct Entry
        {
            public ushort Type;
            public int Count;
            public byte[] Data;
        }

        private static Entry Short(params ushort[] values) => new Entry { Type = 3, Count = values.Length, Data = values.SelectMany(BitConverter.GetBytes).ToArray() };

        private static Entry Long(uint value) => new Entry { Type = 4, Count = 1, Data = BitConverter.GetBytes(value) };

        private static Entry Ascii(string value)
        {
            // The NUL is counted, so "abc" takes 4 bytes and fits inside its entry.
            var data = System.Text.Encoding.UTF8.GetBytes(value + "\0");
            return new Entry { Type = 2, Count = data.Length, Data = data };
        }

        /// <summary>
        /// Writes an IFD at the next word boundary, with the values that do not fit in an entry after it.
        /// </summary>
        /// <returns>Where the IFD starts</returns>
        private static uint WriteIfd(BinaryWriter writer, SortedDictionary<int, Entry> entries)
        {
            if (writer.BaseStream.Position % 2 == 1)
                writer.Write((byte)0);
            var start = (uint)writer.BaseStream.Position;
            // Out-of-line data starts after the count, 12 bytes per entry and the 4-byte next-IFD
            // link: 10 entries at 6152 put it at 6152 + 2 + 120 + 4 = 6278.
            var data = start + 2 + 12 * (uint)entries.Count + 4;

            writer.Write((ushort)entries.Count);
            foreach (var entry in entries)
            {
                writer.Write((ushort)entry.Key);
                writer.Write(entry.Value.Type);
                writer.Write(entry.Value.Count);
                if (entry.Value.Data.Length <= 4)
                {
                    writer.Write(entry.Value.Data);
                    writer.Write(new byte[4 - entry.Value.Data.Length]);
                }
                else
                {
                    writer.Write(data);
                    // Each block advances by its length rounded up to even, 7 to 8, matching the
                    // pad byte written below.
                    data += (uint)(entry.Value.Data.Length + 1) & ~1u;
                }
            }
            writer.Write(0u);

            // Uses the same sorted order as the first loop, so each block lands where its entry
            // points.
            foreach (var entry in entries.Values.Where(e => e.Data.Length > 4))
            {
                writer.Write(entry.Data);
                if (entry.Data.Length % 2 == 1)
                    writer.Write((byte)0);
            }
            return start;
        }

        #endregion IFD
    }
}
