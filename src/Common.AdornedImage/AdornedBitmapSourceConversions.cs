/*
 * Converts single-channel images between RawImage and WPF BitmapSource in both directions by raw
 * pixel copies. Going from RawImage to BitmapSource, it picks a grey WPF format from the
 * descriptor's bit depth and encoding, then copies from the raw image's first-row pointer. Going
 * the other way, it allocates a writable RawImage container from the bitmap's bits per pixel and
 * copies the bitmap's pixels into the container's buffer. Only 8-bit unsigned, 16-bit unsigned and
 * 32-bit float are handled, and anything else throws NotSupportedException.
 */
namespace Rendario.Imaging
{
    using System;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using Rendario.Common.Imaging.Interfaces;

    public static class AdornedBitmapSourceConversions
    {
        /// <summary>
        /// The new wrapper has no metadata and an empty context string.
        /// </summary>
        public static AdornedBitmapSource ToAdornedBitmapSource(this RawImage rawImage)
        {
            return new AdornedBitmapSource() { Image = CopyRawImageToBitmapSource(rawImage) };
        }

        /// <summary>
        /// Same as ToAdornedBitmapSource, but typed as the interface.
        /// </summary>
        public static IAdornedBitmapSource ToIAdornedBitmapSource(this RawImage rawImage)
        {
            return new AdornedBitmapSource() { Image = CopyRawImageToBitmapSource(rawImage) };
        }

        public static RawImage ToRawImage(this AdornedBitmapSource adornedBitmapSource)
        {
            return CopyBitmapSourceToRawImage(adornedBitmapSource.Image);
        }

        public static RawImage ToRawImage(this IAdornedBitmapSource adornedBitmapSource)
        {
            return CopyBitmapSourceToRawImage(adornedBitmapSource.Image);
        }

        /// <summary>
        /// Copies from the row 0 pointer as one block of height * stride bytes, so the RawImage
        /// rows must be contiguous at exactly width * bits / 8 bytes each. Example: 512 x 256 at 16
        /// bits gives a stride of 1024 and a 262,144-byte copy.
        /// </summary>
        private static BitmapSource CopyRawImageToBitmapSource(RawImage rawImage)
        {
            var pixelFormat = GetPixelFormat(rawImage);

            var stride = rawImage.Descriptor.Width * rawImage.Descriptor.Bits / 8;
            var bufferSize = rawImage.Descriptor.Height * stride;

            // The three branches differ only in the element type used to get the read pointer.
            if (pixelFormat == PixelFormats.Gray8)
            {
                return BitmapSource.Create(rawImage.Descriptor.Width, rawImage.Descriptor.Height, 96, 96, pixelFormat, null, rawImage.GetReadAccess<byte>().Ptr(0), bufferSize, stride);
            }

            if (pixelFormat == PixelFormats.Gray16)
            {
                return BitmapSource.Create(rawImage.Descriptor.Width, rawImage.Descriptor.Height, 96, 96, pixelFormat, null, rawImage.GetReadAccess<ushort>().Ptr(0), bufferSize, stride);
            }

            if (pixelFormat == PixelFormats.Gray32Float)
            {
                return BitmapSource.Create(rawImage.Descriptor.Width, rawImage.Descriptor.Height, 96, 96, pixelFormat, null, rawImage.GetReadAccess<float>().Ptr(0), bufferSize, stride);
            }

            throw new NotSupportedException($"RawImage type {pixelFormat} is not supported");
        }

        /// <summary>
        /// Both bit depth and encoding must match. For example, 16 bits with float encoding throws.
        /// </summary>
        private static PixelFormat GetPixelFormat(RawImage image)
        {
            if (image.Descriptor.Bits == 8 && image.Descriptor.Encoding == RawImage.Encoding.Unsigned)
            {
                return PixelFormats.Gray8;
            }

            if (image.Descriptor.Bits == 16 && image.Descriptor.Encoding == RawImage.Encoding.Unsigned)
            {
                return PixelFormats.Gray16;
            }

            if (image.Descriptor.Bits == 32 && image.Descriptor.Encoding == RawImage.Encoding.Float)
            {
                return PixelFormats.Gray32Float;
            }

            throw new NotSupportedException($"RawImage type {image.Descriptor} is not supported");
        }

        /// <summary>
        /// Chooses the encoding from bit depth alone: 8 and 16 become unsigned and 32 becomes
        /// float, so any 32-bit-per-pixel bitmap is read as float. The returned pointer is the
        /// write address of the first pixel of the container returned alongside it.
        /// </summary>
        private static Tuple<RawImage, IntPtr> GetRawImageGrayScaleContainer(int width, int height, int bitDepth)
        {
            switch (bitDepth)
            {
                case 8:
                    var image8 = new RawImage(new System.Drawing.Size(width, height), RawImage.Encoding.Unsigned, 8, 0, 1, width, RawImage.Access.Write);
                    return new Tuple<RawImage, IntPtr>(image8, image8.GetWriteAccess<byte>().Ptr(0));

                case 16:
                    var image16 = new RawImage(new System.Drawing.Size(width, height), RawImage.Encoding.Unsigned, 16, 0, 2, 2 * width, RawImage.Access.Write);
                    return new Tuple<RawImage, IntPtr>(image16, image16.GetWriteAccess<ushort>().Ptr(0));

                case 32:
                    var image32 = new RawImage(new System.Drawing.Size(width, height), RawImage.Encoding.Float, 32, 0, 4, 4 * width, RawImage.Access.Write);
                    return new Tuple<RawImage, IntPtr>(image32, image32.GetWriteAccess<float>().Ptr(0));

                default:
                    throw new NotSupportedException("Datatype not supported");
            }
        }

        private static RawImage CopyBitmapSourceToRawImage(BitmapSource bms)
        {
            // Only bits per pixel are checked, not the WPF pixel format itself.
            var bitDepth = bms.Format.BitsPerPixel;
            var container = GetRawImageGrayScaleContainer(bms.PixelWidth, bms.PixelHeight, bitDepth);

            var stride = container.Item1.Descriptor.Width * (container.Item1.Descriptor.Bits / 8);
            var bufferSize = container.Item1.Descriptor.Height * stride;
            // A default Int32Rect is the empty rectangle, which WPF treats as the whole bitmap.
            // Size and stride follow the container's descriptor. For example, 640 x 480 at 8 bits
            // gives a stride of 640 and 307,200 bytes.
            bms.CopyPixels(new Int32Rect(), container.Item2, bufferSize, stride);

            return container.Item1;
        }
    }
}
