/*
 * Parses a TIFF by loading the whole file into memory in the constructor and mapping the tags of
 * its first IFD to entry positions. The constructor also pulls the three private text tags and,
 * through the Exif sub-IFD, the stored watermark. Read later decodes size, sample layout and strip
 * positions from the same map and copies the strip bytes into a new RawImage. The validity
 * property hashes freshly read pixels and compares the result with the stored watermark.
 */
namespace Rendario.Imaging.IO
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Reads the first image of an uncompressed little-endian TIFF, in one strip or several,
    /// with Rendario's private tags and watermark.
    /// </summary>
    public class TiffFileReader : IDisposable
    {
        private readonly byte[] file;
        /// <summary>
        /// Maps each tag of the first IFD to the byte position of its 12-byte entry.
        /// </summary>
        private readonly Dictionary<int, int> tags;
        private readonly string watermark;

        public TiffFileReader(string path)
        {
            this.file = File.ReadAllBytes(path);
            // Requires the II byte order mark and the number 42; big-endian MM files are refused.
            if (this.file[0] != 'I' || this.file[1] != 'I' || BitConverter.ToUInt16(this.file, 2) != 42)
                throw new NotSupportedException("Only little-endian TIFF files are supported: " + path);

            // Bytes 4 to 7 hold the offset of the first IFD; IFDs further along the chain are not
            // read.
            this.tags = this.ReadIfd(BitConverter.ToInt32(this.file, 4));
            this.RendarioXmlPrivateData = this.Ascii(this.tags, TiffFileWriter.XmlTag);
            this.RendarioXtPrivateData = this.Ascii(this.tags, TiffFileWriter.XtTag);
            this.RendarioXlPrivateData = this.Ascii(this.tags, TiffFileWriter.XlTag);
            // The Exif tag's value is the offset of a second IFD, read the same way; the watermark
            // is looked up only there.
            if (this.tags.ContainsKey(TiffFileWriter.ExifTag))
                this.watermark = this.Ascii(this.ReadIfd((int)this.Values(this.tags, TiffFileWriter.ExifTag)[0]), TiffFileWriter.WatermarkTag);
        }

        /// <summary>
        /// Metadata as XML (tag 34683), null where absent
        /// </summary>
        public string RendarioXmlPrivateData { get; }

        /// <summary>
        /// Metadata as INI text (tag 34682), null where absent
        /// </summary>
        public string RendarioXtPrivateData { get; }

        /// <summary>
        /// Memento context (tag 34684), null where absent
        /// </summary>
        public string RendarioXlPrivateData { get; }

        /// <summary>
        /// True where the stored watermark is the one of the pixels read.
        /// </summary>
        public bool IsValidRendarioImage => this.watermark != null && this.watermark == TiffFileWriter.WaterMark(this.Read().Pixels);

        /// <summary>
        /// Reads grey as Luminance (Float where the samples are floating point) and colour as RGB or RGBA.
        /// </summary>
        public RawImage Read()
        {
            // Tag 259 is compression; 1 means none, and a missing tag counts as uncompressed.
            if (this.tags.ContainsKey(259) && this.Values(this.tags, 259)[0] != 1)
                throw new NotSupportedException("Compressed TIFF files are not supported");

            var samples = this.tags.ContainsKey(277) ? (int)this.Values(this.tags, 277)[0] : 1;
            var isFloat = this.tags.ContainsKey(339) && this.Values(this.tags, 339)[0] == 3;
            // Using tag 277, samples per pixel, and tag 339, sample format: 3 samples give RGB, 4
            // give RGBA, otherwise format 3 gives Float and anything else Luminance.
            var encoding = samples == 3 ? RawImage.Encoding.RGB : samples == 4 ? RawImage.Encoding.RGBA : isFloat ? RawImage.Encoding.Float : RawImage.Encoding.Luminance;
            // Total bits are the first bits-per-sample value times the sample count, for example 8
            // × 3 = 24 for RGB.
            var image = new RawImage((int)this.Values(this.tags, 256)[0], (int)this.Values(this.tags, 257)[0], encoding, (int)this.Values(this.tags, 258)[0] * samples, RawImage.Access.ReadWrite);

            var offsets = this.Values(this.tags, 273);
            var counts = this.Values(this.tags, 279);
            var position = 0;
            // Strips from tag 273 offsets and tag 279 byte counts are copied in order; the last
            // copy is clipped to the buffer, extra strips are ignored, and a 64 × 48 16-bit image
            // takes exactly 6144 bytes.
            for (int i = 0; i < offsets.Length && position < image.Pixels.Length; i++)
            {
                var count = Math.Min((int)counts[i], image.Pixels.Length - position);
                Buffer.BlockCopy(this.file, (int)offsets[i], image.Pixels, position, count);
                position += count;
            }
            return image;
        }

        public void Dispose()
        {
        }

        /// <returns>Tag to the position of its entry</returns>
        private Dictionary<int, int> ReadIfd(int offset)
        {
            var entries = new Dictionary<int, int>();
            // The entry count is a 16-bit value at the IFD start and entry i begins at offset + 2
            // + 12i, so entry 2 sits 26 bytes in; a repeated tag keeps its last entry.
            for (int i = 0; i < BitConverter.ToUInt16(this.file, offset); i++)
            {
                var entry = offset + 2 + 12 * i;
                entries[BitConverter.ToUInt16(this.file, entry)] = entry;
            }
            return entries;
        }

        private uint[] Values(Dictionary<int, int> entries, int tag)
        {
            var entry = entries[tag];
            // Type 3 values are read as 2 bytes and every other type as 4; values totalling at
            // most 4 bytes sit in the entry itself, otherwise the entry holds their offset, so
            // three shorts of 6 bytes are fetched from elsewhere.
            var size = BitConverter.ToUInt16(this.file, entry + 2) == 3 ? 2 : 4;
            var count = BitConverter.ToInt32(this.file, entry + 4);
            var start = count * size <= 4 ? entry + 8 : BitConverter.ToInt32(this.file, entry + 8);
            return Enumerable.Range(0, count).Select(i => size == 2 ? BitConverter.ToUInt16(this.file, start + 2 * i) : BitConverter.ToUInt32(this.file, start + 4 * i)).ToArray();
        }

        private string Ascii(Dictionary<int, int> entries, int tag)
        {
            if (!entries.TryGetValue(tag, out var entry))
                return null;
            var count = BitConverter.ToInt32(this.file, entry + 4);
            // The same inline rule with one byte per character; the trailing NUL the writer adds
            // is trimmed.
            var start = count <= 4 ? entry + 8 : BitConverter.ToInt32(this.file, entry + 8);
            return System.Text.Encoding.UTF8.GetString(this.file, start, count).TrimEnd('\0');
        }
    }
}
