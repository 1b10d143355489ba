/*
 * Keeps an image's pixels in one managed byte array whose layout (leading offset, byte step per
 * pixel and per row) is held by a descriptor, and moves those pixels to and from GDI+ bitmaps, a
 * binary stream form and a gap-free row-packed copy. Reads and writes of single pixels go through
 * the nested accessor, which works out each byte index from the descriptor and turns bytes into
 * byte, ushort, float or Color values and back. A bitmap format is looked up in a fixed table by
 * encoding and bit depth, and RGB or RGBA images are first reordered into BGR or BGRA through the
 * accessor. A pinned handle to the array is made on the first address request and freed by
 * Dispose.
 */
namespace Rendario.Imaging
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The pixels of an image in one buffer, laid out as its Descriptor says.
    /// </summary>
    [Serializable]
    public class RawImage : IDisposable
    {
        public enum Encoding
        {
            Unsigned,
            Luminance,
            Float,
            RGB,
            BGR,
            RGBA,
            BGRA
        }

        public enum Access
        {
            Write,
            ReadWrite
        }

        /// <summary>
        /// The System.Drawing pixel formats a RawImage is taken from and made into, in GDI+'s own byte order.
        /// </summary>
        private static readonly (PixelFormat Format, Encoding Encoding, int Bits)[] BitmapFormats =
        {
            (PixelFormat.Format8bppIndexed, Encoding.Luminance, 8),
            (PixelFormat.Format24bppRgb, Encoding.BGR, 24),
            (PixelFormat.Format32bppArgb, Encoding.BGRA, 32)
        };

        #region Fields

        /// <summary>
        /// Fixed at construction; every index, row copy and stream header is worked out from it.
        /// </summary>
        private readonly RawImageDescriptor descriptor;
        private byte[] pixels;

        /// <summary>
        /// A GC handle only has meaning inside the running process, so it is left out of
        /// serialization; Address allocates it lazily.
        /// </summary>
        [NonSerialized]
        private GCHandle pinned;

        #endregion Fields

        #region Constructors

        /// <param name="offset">Bytes before the first pixel</param>
        /// <param name="strideX">Bytes from one pixel to the next in a row</param>
        /// <param name="strideY">Bytes from one row to the next</param>
        public RawImage(Size size, Encoding encoding, int bits, int offset, int strideX, int strideY, Access access)
        {
            // The buffer holds the offset plus one full row step per row, e.g. offset 0, strideY
            // 30 and height 4 give 120 bytes, so each row's pixels must fit within strideY bytes.
            this.descriptor = new RawImageDescriptor(size.Width, size.Height, encoding, bits, offset, strideX, strideY);
            this.pixels = new byte[offset + strideY * size.Height];
        }

        /// <summary>
        /// Packed layout with no row padding: 100 wide at 24 bits gives strideX 3 and strideY 300;
        /// bits is taken as a multiple of 8, since integer division drops any remainder.
        /// </summary>
        public RawImage(int width, int height, Encoding encoding, int bits, Access access)
            : this(new Size(width, height), encoding, bits, 0, bits / 8, width * bits / 8, access)
        {
        }

        /// <summary>
        /// FormatOf throws NotSupportedException for a pixel format missing from the table before
        /// any buffer is allocated; the bitmap's rows are then read into the new buffer.
        /// </summary>
        public RawImage(Bitmap bitmap)
            : this(bitmap.Width, bitmap.Height, FormatOf(bitmap.PixelFormat).Encoding, FormatOf(bitmap.PixelFormat).Bits, Access.ReadWrite)
        {
            this.CopyPixels(bitmap, false);
        }

        #endregion Constructors

        #region Properties

        public RawImageDescriptor Descriptor => this.descriptor;

        public Size Size => new Size(this.descriptor.Width, this.descriptor.Height);

        /// <summary>
        /// Returns the live array itself, so changes through it show up in this image.
        /// </summary>
        internal byte[] Pixels => this.pixels;

        #endregion Properties

        #region Methods

        /// <summary>
        /// The accessor holds only a reference to this image, so it reads and writes the live
        /// buffer directly.
        /// </summary>
        public Accessor<T> GetReadAccess<T>()
        {
            return new Accessor<T>(this);
        }

        public Accessor<T> GetWriteAccess<T>()
        {
            return new Accessor<T>(this);
        }

        public Bitmap ToBitmap()
        {
            // GDI+ has no entry for these byte orders, so a reordered copy is converted instead,
            // e.g. RGB 24 bits becomes BGR 24 bits and then Format24bppRgb; other bit depths reach
            // the throw below.
            switch (this.descriptor.Encoding)
            {
                case Encoding.RGB:
                    return this.ConvertColor(Encoding.BGR).ToBitmap();
                case Encoding.RGBA:
                    return this.ConvertColor(Encoding.BGRA).ToBitmap();
            }

            // Array.Find returns the default tuple when nothing matches, and its Bits of 0 marks
            // the miss.
            var format = Array.Find(BitmapFormats, f => f.Encoding == this.descriptor.Encoding && f.Bits == this.descriptor.Bits);
            if (format.Bits == 0)
            {
                throw new NotSupportedException("RawImage type " + this.descriptor.Encoding + " " + this.descriptor.Bits + " bits has no Bitmap format");
            }

            var bitmap = new Bitmap(this.descriptor.Width, this.descriptor.Height, format.Format);
            // An indexed bitmap shows bytes through its palette, so a grey ramp makes byte v
            // display as (v, v, v); the Palette getter returns a copy, which is why it is assigned
            // back.
            if (format.Format == PixelFormat.Format8bppIndexed)
            {
                var palette = bitmap.Palette;
                for (int i = 0; i < 256; i++)
                {
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                }
                bitmap.Palette = palette;
            }
            this.CopyPixels(bitmap, true);
            return bitmap;
        }

        /// <summary>
        /// Writes the descriptor and the pixels (the OPC part Image.bin).
        /// </summary>
        public void ToStream(Stream stream)
        {
            var writer = new BinaryWriter(stream);
            var d = this.descriptor;
            // Seven 32-bit integers in a fixed order, 28 bytes written by BinaryWriter in
            // little-endian, then the whole buffer including any offset and padding bytes.
            foreach (var value in new[] { d.Width, d.Height, (int)d.Encoding, d.Bits, d.Offset, d.StrideX, d.StrideY })
            {
                writer.Write(value);
            }
            writer.Write(this.pixels);
            // The writer is flushed but not disposed, so the caller's stream stays open.
            writer.Flush();
        }

        public static RawImage FromStream(Stream stream, Access access)
        {
            var reader = new BinaryReader(stream);
            var v = new int[7];
            for (int i = 0; i < v.Length; i++)
            {
                // Read in the same order ToStream writes them.
                v[i] = reader.ReadInt32();
            }
            // The constructor sizes the buffer from the header, and that length sets how many
            // bytes are read in to replace it.
            var image = new RawImage(new Size(v[0], v[1]), (Encoding)v[2], v[3], v[4], v[5], v[6], access);
            image.pixels = reader.ReadBytes(image.pixels.Length);
            return image;
        }

        /// <summary>
        /// Once freed, addresses from Ptr no longer point at a fixed place.
        /// </summary>
        public void Dispose()
        {
            if (this.pinned.IsAllocated)
            {
                this.pinned.Free();
            }
        }

        /// <summary>
        /// The pixels row after row with no gaps, as the TIFF strips hold them.
        /// </summary>
        internal byte[] PackedPixels()
        {
            // Bytes per row without padding, e.g. 3 wide at 24 bits gives 9; each row is taken
            // from offset + y * strideY, so the pixels within a row are expected to sit next to
            // each other.
            var row = this.descriptor.Width * this.descriptor.Bits / 8;
            var packed = new byte[row * this.descriptor.Height];
            for (int y = 0; y < this.descriptor.Height; y++)
            {
                Buffer.BlockCopy(this.pixels, this.descriptor.Offset + y * this.descriptor.StrideY, packed, y * row, row);
            }
            return packed;
        }

        /// <summary>
        /// The same colours in another byte order of the same size (RGB and BGR, RGBA and BGRA).
        /// </summary>
        internal RawImage ConvertColor(Encoding encoding)
        {
            // The result always has the packed layout, whatever the source layout was.
            var result = new RawImage(this.descriptor.Width, this.descriptor.Height, encoding, this.descriptor.Bits, Access.ReadWrite);
            var source = this.GetReadAccess<Color>();
            var target = result.GetWriteAccess<Color>();
            for (int y = 0; y < this.descriptor.Height; y++)
            {
                for (int x = 0; x < this.descriptor.Width; x++)
                {
                    // The getter reads channels in the source order and the setter writes them in
                    // the target order, so the swap happens here: BGR bytes (10, 20, 30) read as R
                    // 30, G 20, B 10 and are written to RGB as 30, 20, 10.
                    target[y, x] = source[y, x];
                }
            }
            return result;
        }

        private static (PixelFormat Format, Encoding Encoding, int Bits) FormatOf(PixelFormat pixelFormat)
        {
            var format = Array.Find(BitmapFormats, f => f.Format == pixelFormat);
            if (format.Bits == 0)
            {
                throw new NotSupportedException("Bitmap pixel format " + pixelFormat + " is not supported");
            }
            return format;
        }

        private void CopyPixels(Bitmap bitmap, bool intoBitmap)
        {
            // Locking in the bitmap's own pixel format keeps GDI+ from converting the data;
            // write-only when filling the bitmap, read-only when reading it.
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), intoBitmap ? ImageLockMode.WriteOnly : ImageLockMode.ReadOnly, bitmap.PixelFormat);
            try
            {
                // Only the pixel bytes of a row are copied, because GDI+ pads each scan line to a
                // multiple of 4 bytes, e.g. a row of 9 bytes has a Stride of 12.
                var row = this.descriptor.Width * this.descriptor.Bits / 8;
                for (int y = 0; y < this.descriptor.Height; y++)
                {
                    var scan = data.Scan0 + y * data.Stride;
                    var start = this.descriptor.Offset + y * this.descriptor.StrideY;
                    if (intoBitmap)
                    {
                        Marshal.Copy(this.pixels, start, scan, row);
                    }
                    else
                    {
                        Marshal.Copy(scan, this.pixels, start, row);
                    }
                }
            }
            finally
            {
                // Unlocks even when a copy throws, so the bitmap is not left locked.
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>
        /// Pins the array on first use so its address stays fixed; later calls reuse the same
        /// handle, and offset is added in bytes.
        /// </summary>
        private IntPtr Address(int offset)
        {
            if (!this.pinned.IsAllocated)
            {
                this.pinned = GCHandle.Alloc(this.pixels, GCHandleType.Pinned);
            }
            return this.pinned.AddrOfPinnedObject() + offset;
        }

        #endregion Methods

        /// <summary>
        /// Reads and writes pixels of type T: byte, ushort, float or, for the colour encodings, Color.
        /// </summary>
        public sealed class Accessor<T> : IDisposable
        {
            private readonly RawImage image;

            internal Accessor(RawImage image)
            {
                this.image = image;
            }

            /// <summary>
            /// Address of the pixel data plus offset bytes, valid while the image lives.
            /// </summary>
            public IntPtr Ptr(int offset)
            {
                return this.image.Address(offset);
            }

            /// <param name="y">Row</param>
            /// <param name="x">Column</param>
            public T this[int y, int x]
            {
                get
                {
                    // Chosen by the type argument; the value is boxed and then unboxed by the cast
                    // to T, and multi-byte values use BitConverter, which reads in the machine's
                    // byte order.
                    var p = this.image.pixels;
                    var i = this.Index(y, x);
                    object value;
                    if (typeof(T) == typeof(byte))
                        value = p[i];
                    else if (typeof(T) == typeof(ushort))
                        value = BitConverter.ToUInt16(p, i);
                    else if (typeof(T) == typeof(float))
                        value = BitConverter.ToSingle(p, i);
                    else
                    {
                        // Red sits at byte 2 for BGR and BGRA and at byte 0 otherwise, with blue
                        // opposite; for BGRA bytes (B, G, R, A), p[i + 2] is red and p[i] blue,
                        // and alpha is 255 when the encoding has none.
                        var red = this.RedIndex();
                        value = Color.FromArgb(this.HasAlpha() ? p[i + 3] : 255, p[i + red], p[i + 1], p[i + 2 - red]);
                    }
                    return (T)value;
                }

                set
                {
                    var p = this.image.pixels;
                    var i = this.Index(y, x);
                    // Matches on the runtime type of the boxed value, mirroring the getter's byte
                    // layouts.
                    switch ((object)value)
                    {
                        case byte b:
                            p[i] = b;
                            break;
                        case ushort u:
                            BitConverter.GetBytes(u).CopyTo(p, i);
                            break;
                        case float f:
                            BitConverter.GetBytes(f).CopyTo(p, i);
                            break;
                        case Color c:
                            var red = this.RedIndex();
                            p[i + red] = c.R;
                            p[i + 1] = c.G;
                            p[i + 2 - red] = c.B;
                            // The fourth byte is written only for four-channel encodings, so a
                            // 3-byte pixel never touches its neighbour.
                            if (this.HasAlpha())
                                p[i + 3] = c.A;
                            break;
                        default:
                            throw new NotSupportedException("Pixel type " + typeof(T) + " is not supported");
                    }
                }
            }

            /// <summary>
            /// Holds no handle of its own; the pinned buffer belongs to the image and is freed by
            /// the image's Dispose.
            /// </summary>
            public void Dispose()
            {
            }

            private int Index(int y, int x)
            {
                var d = this.image.descriptor;
                // E.g. offset 0, strideY 300 and strideX 3 put row 2, column 5 at 600 + 15 = 615.
                return d.Offset + y * d.StrideY + x * d.StrideX;
            }

            private int RedIndex()
            {
                var encoding = this.image.descriptor.Encoding;
                return encoding == Encoding.BGR || encoding == Encoding.BGRA ? 2 : 0;
            }

            private bool HasAlpha()
            {
                var encoding = this.image.descriptor.Encoding;
                return encoding == Encoding.RGBA || encoding == Encoding.BGRA;
            }
        }
    }

    /// <summary>
    /// Size, encoding and layout of a RawImage; offset and strides are in bytes.
    /// </summary>
    [Serializable]
    public class RawImageDescriptor
    {
        /// <summary>
        /// Stores the values as given, with no checks on sizes or strides.
        /// </summary>
        public RawImageDescriptor(int width, int height, RawImage.Encoding encoding, int bits, int offset, int strideX, int strideY)
        {
            this.Width = width;
            this.Height = height;
            this.Encoding = encoding;
            this.Bits = bits;
            this.Offset = offset;
            this.StrideX = strideX;
            this.StrideY = strideY;
        }

        public int Width { get; }

        public int Height { get; }

        public RawImage.Encoding Encoding { get; }

        public int Bits { get; }

        public int Offset { get; }

        public int StrideX { get; }

        public int StrideY { get; }
    }
}
