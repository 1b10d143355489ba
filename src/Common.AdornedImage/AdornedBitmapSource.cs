/*
 * Pairs a WPF BitmapSource with quantified metadata and a context string, loading both from an
 * image file or saving them to a TIFF through RendarioTiffHelper. PixelData copies the pixels once
 * into a cached byte array. While that cache exists, every read of Image rebuilds a bitmap from
 * it, and assigning Image drops the cache. Save goes through the Image getter, so a cached pixel
 * array is what gets encoded.
 */
namespace Rendario.Imaging
{
    using System;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Windows;
    using System.Windows.Media.Imaging;
    using System.Xml.Serialization;
    using Rendario.Common.Imaging.Interfaces;
    using Rendario.Common.Metadata;
    using Rendario.Common.Metadata.Interfaces.Quantified;

    [DataContract]
    [KnownType(typeof(MetadataQuantified))]
    [KnownType(typeof(BitmapSource))]
    [Serializable]
    [XmlInclude(typeof(MetadataQuantified))]
    public class AdornedBitmapSource : IAdornedBitmapSource, IIsValidRendarioImage
    {
        private string contextAsString = string.Empty;

        private BitmapSource image;
        private IMetadataQuantified metadata;
        private byte[] pixelData;

        public AdornedBitmapSource(BitmapSource image, IMetadataQuantified metadata)
        {
            this.image = image;
            this.metadata = metadata;
        }

        public AdornedBitmapSource()
        {
        }

        /// <summary>
        /// Opens the file read-only and decodes with OnLoad caching, so the first frame's pixels
        /// are in memory before the using declaration closes the stream. Only frame 0 is kept.
        /// </summary>
        public AdornedBitmapSource(string filePath)
        {
            using var imageStreamSource = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var decoder = BitmapDecoder.Create(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            this.image = decoder.Frames[0].Clone();

            // Any failure while reading or deserializing the embedded metadata is swallowed, which
            // leaves the image loaded with whatever fields were set before the throw.
            try
            {
                var metadataDesrialised = RendarioTiffHelper.ReadTiff(this.image);
                this.IsValidRendarioImage = metadataDesrialised.IsValidRendarioImage;
                // A missing or empty XML tag gives null metadata rather than an empty object.
                this.metadata = string.IsNullOrEmpty(metadataDesrialised.XmlString) ? null : MetadataQuantified.Deserialize(metadataDesrialised.XmlString);
                this.contextAsString = string.IsNullOrEmpty(metadataDesrialised.XmlString) ? null : metadataDesrialised.XtString;
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        ///     We return the pixel data only as they are unlikely to be used very often.
        /// </summary>
        public byte[] PixelData
        {
            get
            {
                // Example: a 100 x 50 Gray16 image gives a stride of 100 * 16 / 8 = 200 bytes and
                // a 10,000-byte array, with rows packed and no padding.
                if (this.pixelData == null)
                {
                    // This is used to parse the pixel data into a byte array
                    var stride = this.image.PixelWidth * this.image.Format.BitsPerPixel / 8;
                    var data = new byte[this.image.PixelHeight * stride];

                    this.image.CopyPixels(new Int32Rect(0, 0, this.image.PixelWidth, this.image.PixelHeight), data, stride, 0);
                    // The array is returned by reference, so writes into it change what the next
                    // Image read produces.
                    this.pixelData = data;
                }

                return this.pixelData;
            }
        }

        [DataMember]
        public bool IsValidRendarioImage { get; set; }

        [DataMember]
        public BitmapSource Image
        {
            get
            {
                // Each read while the cache exists builds a new BitmapSource from the current
                // array and replaces the field, so callers get distinct instances.
                if (this.pixelData != null)
                {
                    this.image = this.GetImageFromPixelData(this.pixelData);
                }

                return this.image;
            }

            set
            {
                // Clearing the cache first stops the next get from overwriting the new value with
                // a bitmap built from old pixels.
                this.pixelData = null;
                this.image = value;
            }
        }

        /// <summary>
        /// Takes the width, height and format from the current image, so the byte array must match
        /// that layout. The result is stamped at 96 DPI.
        /// </summary>
        private BitmapSource GetImageFromPixelData(byte[] bytes)
        {
            var stride = this.image.PixelWidth * this.image.Format.BitsPerPixel / 8;
            BitmapPalette palette = null;

            // If the image type is the rendario type, we initialize the bitmap palette but don't need to do this for the usual images.
            if (this.image.Format == System.Windows.Media.PixelFormats.Indexed8)
            {
                // Indexed formats need a palette for BitmapSource.Create, and Indexed8 gets a
                // 256-level grey palette.
                palette = BitmapPalettes.Gray256;
            }

            return BitmapSource.Create(this.image.PixelWidth, this.image.PixelHeight, 96, 96, this.image.Format, palette, bytes, stride);
        }

        public IMetadataQuantified Metadata
        {
            get => this.metadata;
            set => this.metadata = value;
        }

        [DataMember]
        public string ContextAsString
        {
            get => this.contextAsString;

            set => this.contextAsString = value;
        }

        public void Save(string filePath)
        {
            // Null metadata is passed on as null XML, which makes the helper remove or omit that
            // tag.
            RendarioTiffHelper.SaveTiff(filePath, this.Image, this.Metadata?.Serialize(), this.ContextAsString);
        }
    }
}
