/*
 * Saves and loads microscope images with their quantified metadata, INI text and context to and
 * from TIFF, PNG or JPEG files, and also to and from an OPC package. The public Save and Load
 * overloads each funnel into one format-switching method, which takes a shared lock and dispatches
 * to a per-format writer or reader; ByExtension chooses the format by file suffix. For JPEG and
 * PNG the writers turn the RawImage into a WPF BitmapSource through a typed read accessor, while
 * for TIFF they hand it to TiffFileWriter; each format stores the metadata strings in its own
 * tags. The readers pull those tags back, rebuild the RawImage and wrap everything in an
 * AdornedImage. In the TIFF, PNG and JPEG readers a metadata parse failure is not raised, so a
 * readable image still loads with null metadata or context.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Rendario.Common;
using Rendario.Common.Imaging.Interfaces;
using Rendario.Common.Metadata;
using Rendario.Common.Metadata.Interfaces.Quantified;
using Rendario.Imaging;
using Rendario.Imaging.IO;

namespace Rendario.Imaging.IO
{
    /// <summary>
    /// The class holds no state except the lock. Each format pair is symmetric: a file written by
    /// SaveToX stores its strings under the same tags or parts that the matching LoadFromX queries.
    /// </summary>
    public static class AdornedImageIO
    {
        /// <summary>
        /// Shared by the format-switching Save and Load, so within one process only one save or
        /// load through them runs at a time, across all files and formats. The OPC methods don't
        /// take it.
        /// </summary>
        private static object mImageSaveLock = new object();

        /// <summary>
        /// Chooses the writer or reader; Tif is the default for the overloads that take no format.
        /// ByExtension maps .tif/.tiff, .jpg/.jpeg and .png case-insensitively and throws
        /// NotSupportedException for anything else.
        /// </summary>
        public enum ImageFormat
        {
            /// <summary>
            /// save as tif image
            /// </summary>
            Tif,
            /// <summary>
            /// save as png image
            /// </summary>
            Png,
            /// <summary>
            /// save as jpg image
            /// </summary>
            Jpg,
            /// <summary>
            /// Save according to file type (or throw an exception if file type is not recognized)
            /// </summary>
            ByExtension
        }

        #region Save Adorned image

        /// <summary>
        ///Save the AdornedImage into specified file
        /// </summary>
        /// <param name="packageFileName">Filename to save to</param>
        /// <param name="image">The image to save</param>
        public static void Save(string packageFileName, AdornedImage image)
        {
            // Goes through the AdornedImage overload below, which then casts to the interface.
            Save(packageFileName, image, ImageFormat.Tif);
        }

        /// <summary>
        /// Save the adorned image into specified file in the given format.
        /// </summary>
        /// <param name="packageFileName">Filename to save to</param>
        /// <param name="image">The image to save</param>
        /// <param name="type">Image format to save image as</param>
        public static void Save(string packageFileName, AdornedImage image, ImageFormat type)
        {
            // The cast is needed: with an AdornedImage argument, overload resolution would
            // otherwise pick this same method again and recurse until the stack overflows. It also
            // requires AdornedImage to be an IMicroscopeImageQuantified at run time.
            Save(packageFileName, (IMicroscopeImageQuantified)image, type);
        }

        /// <summary>
        /// Save to a Tiff file.
        /// </summary>
        /// <param name="packageFileName">Filename to save TIFF Image to</param>
        /// <param name="image">The image to write</param>
        public static void Save(string packageFileName, IMicroscopeImageQuantified image)
        {
            // Defaults to TIFF; the default JPEG quality passed along is ignored by the TIFF
            // writer.
            Save(packageFileName, image, ImageFormat.Tif);
        }

        /// <summary>
        /// Saves an image to a file.
        /// </summary>
        /// <param name="packageFileName">Filename to save to</param>
        /// <param name="image">Image to save</param>
        /// <param name="format">Image format to save image as</param>
        public static void Save(string packageFileName, IMicroscopeImageQuantified image, ImageFormat format, int jpegQuality = 90)
        {
            // Held for the whole write, including deleting the old file and encoding the new one,
            // so two threads saving to the same path can't interleave their delete and create
            // steps.
            lock (mImageSaveLock)
            {
                switch (format)
                {
                    case ImageFormat.Tif:
                        SaveToTif(packageFileName, image);
                        break;
                    case ImageFormat.Png:
                        SaveToPng(packageFileName, image);
                        break;
                    case ImageFormat.Jpg:
                        // jpegQuality reaches only this case; ByExtension saves .jpg files with
                        // SaveToJpg's own default of 90.
                        SaveToJpg(packageFileName, image, jpegQuality);
                        break;
                    case ImageFormat.ByExtension:
                        AutoSave(packageFileName, image);
                        break;
                    default:
                        // Reached only for an integer cast to ImageFormat that is outside the four
                        // defined members.
                        throw new ArgumentOutOfRangeException(format.ToString(), format, null);
                }
            }
        }

        private static void AutoSave(string packageFileName, IMicroscopeImageQuantified image)
        {
            // Without this check, a null path would make GetExtension return null and ToLower then
            // throw.
            if (string.IsNullOrEmpty(packageFileName))
                throw new NotSupportedException("Path: " + packageFileName + " is invalid.");

            // Lower-cased so that, for example, SCAN.TIFF yields .tiff and matches the TIFF case.
            // A path with no suffix yields an empty string and lands in default.
            var type = Path.GetExtension(packageFileName).ToLower();
            if (type == null)
                throw new NotSupportedException("Path " + packageFileName + " doesn't contain file type");

            switch (type)
            {
                case ".tif":
                case ".tiff":
                    SaveToTif(packageFileName, image);
                    break;
                case ".jpg":
                case ".jpeg":
                    SaveToJpg(packageFileName, image);
                    break;
                case ".png":
                    SaveToPng(packageFileName, image);
                    break;
                default:
                    throw new NotSupportedException("Image type " + type + " is not supported");
            }
        }

        /// <summary>
        /// Writes a JPEG whose EXIF IFD carries two strings: the INI text under tag 34682 and the
        /// serialized quantified metadata under tag 34683. LoadFromJpg reads the same two tags
        /// back.
        /// </summary>
        private static void SaveToJpg(string packageFileName, IMicroscopeImageQuantified image, int quality = 90)
        {
            // The existing file is removed first because FileMode.CreateNew below throws if the
            // path already exists.
            if (File.Exists(packageFileName))
                File.Delete(packageFileName);

            using (Stream stream = new FileStream(packageFileName, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                var metadata = new System.Windows.Media.Imaging.BitmapMetadata("jpg");

                // A null Metadata or an empty INI string becomes String.Empty, so both tags are
                // written on every save.
                string metadataToWrite = image.Metadata == null ? string.Empty : image.Metadata.Serialize();
                string metadataIni = String.IsNullOrEmpty(image.MetadataAsINI) ? String.Empty : image.MetadataAsINI;

                // application1 tag
                metadata.SetQuery("/app1/ifd/exif:{uint=34682}", metadataIni);  //IMET. Installation calls this the tag the "iniTag". This stores metadata ini as populated from autoloader comma string
                metadata.SetQuery("/app1/ifd/exif:{uint=34683}", metadataToWrite);     //IMETXML. Installation calls this tag the "xmlTag".  This stores metadata serialized to XML as populated from autoloader comma string
                // WPF accepts a QualityLevel from 1 to 100; 90 is the default passed down from
                // Save.
                BitmapEncoder encoder = new JpegBitmapEncoder { QualityLevel = quality };
                // The pixels go through ToBitmapSource, so only the encoding and bit-depth pairs
                // that PixelFormat maps can be saved. Any other pair throws NotSupportedException
                // from here, after the output file has already been created.
                var bitmapFrame = BitmapFrame.Create(ToBitmapSource(image.Image), null, metadata, null);
                encoder.Frames.Add(bitmapFrame);
                encoder.Save(stream);

            }
        }

        /// <summary>
        /// Same shape as SaveToJpg, but the serialized metadata goes to the query path
        /// /[0]Text/Metadata and the INI text to /[1]Text/MetadataAsINI. LoadFromPng queries the
        /// same paths.
        /// </summary>
        private static void SaveToPng(string packageFileName, IMicroscopeImageQuantified image)
        {
            // Deleted first for the same reason as in SaveToJpg: CreateNew refuses an existing
            // file.
            if (File.Exists(packageFileName))
                File.Delete(packageFileName);

            using (Stream stream = new FileStream(packageFileName, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                var metadata = new System.Windows.Media.Imaging.BitmapMetadata("png");

                var metadataToWrite = image.Metadata == null ? String.Empty : image.Metadata.Serialize();
                string metadataIni = String.IsNullOrEmpty(image.MetadataAsINI) ? String.Empty : image.MetadataAsINI;

                metadata.SetQuery("/[0]Text/Metadata", metadataToWrite);     //Metadata. Installation calls this tag the "xmlTag".  This stores metadata serialized to XML as populated from autoloader comma string
                metadata.SetQuery("/[1]Text/MetadataAsINI", metadataIni);  // Installation calls this the tag the "iniTag". This stores metadata ini as populated from autoloader comma string

                BitmapEncoder encoder = new PngBitmapEncoder();
                var bitmapFrame = BitmapFrame.Create(ToBitmapSource(image.Image), null, metadata, null);
                encoder.Frames.Add(bitmapFrame);
                encoder.Save(stream);

            }
        }


        /// <summary>
        /// Save as a Tiff file.
        /// </summary>
        /// <param name="packageFileName">Filename to save TIFF Image to</param>
        /// <param name="image">The image to write</param>
        private static void SaveToTif(string packageFileName, IMicroscopeImageQuantified image)
        {
            // As in the other writers, any existing file is deleted before the new one is created.
            if (File.Exists(packageFileName))
                File.Delete(packageFileName);

            // TiffFileWriter carries three strings alongside the pixels: XlPrivateData holds the
            // context as Base64 XML, XmlPrivateData the serialized quantified metadata, and
            // XtPrivateData the INI text. LoadFromTif reads the same three.
            using (var outputStream = new TiffFileWriter(packageFileName))
            {
                // Context is written only when the image also implements IMetadataImage and has a
                // non-null Context; otherwise XlPrivateData is not assigned here.
                var imageMetaData = image as IMetadataImage;
                if (imageMetaData != null && imageMetaData.Context != null)
                {
                    // The serializer is built from the runtime type of Items, while LoadFromTif
                    // reads it back with typeof(MementoItemCollection).
                    var serializer = new System.Xml.Serialization.XmlSerializer(imageMetaData.Context.Items.GetType());
                    var tw = new System.Xml.XmlTextWriter(new MemoryStream(), System.Text.Encoding.UTF8);
                    serializer.Serialize(tw, imageMetaData.Context.Items);
                    // The XML becomes UTF-8 bytes and then Base64 text, so the stored value is
                    // plain ASCII. LoadFromTif reverses this with FromBase64String.
                    var byteArray = ((MemoryStream)tw.BaseStream).ToArray();
                    var context = System.Convert.ToBase64String(byteArray);

                    outputStream.RendarioXlPrivateData = context;
                    GC.KeepAlive(context);
                }

                // A null metadata or null INI text is stored as an empty string. LoadFromTif
                // treats an empty XmlPrivateData as no metadata and then skips the context as
                // well.
                outputStream.RendarioXmlPrivateData = image.Metadata == null ? string.Empty : image.Metadata.Serialize();
                outputStream.RendarioXtPrivateData = image.MetadataAsINI == null ? string.Empty : image.MetadataAsINI;

                outputStream.Write(image.Image);
                outputStream.Close();
            }

        }

        #region ConvertRawImageToBitmapSource
        
        /// <summary>
        /// Wraps the raw pixel memory in a frozen 96-dpi WPF BitmapSource. The buffer size is
        /// height × StrideY: for example, a 640×480 Gray16 image with StrideY 1280 passes 614400
        /// bytes. The read accessor is open only for the Create call and is disposed when the using
        /// ends.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource ToBitmapSource(RawImage image)
        {
            using (GetImageIntPtr(image, out IntPtr ptr))
            {
                var source = System.Windows.Media.Imaging.BitmapSource.Create(image.Size.Width, image.Size.Height, 96, 96, PixelFormat(image), null, ptr, image.Size.Height * image.Descriptor.StrideY, image.Descriptor.StrideY);
                // Freezing makes the bitmap immutable, so WPF lets it be used from threads other
                // than the one that created it.
                source.Freeze();
                return source;
            }
        }
                
        /// <summary>
        /// Returns the typed read accessor as an IDisposable the caller must dispose, and sets ptr
        /// to the address of its pixel at Descriptor.Offset. The element type follows the encoding:
        /// byte for 8-bit luminance, UInt16 for 16-bit luminance, float for 32-bit float, and Color
        /// for every colour encoding whatever its bit count.
        /// </summary>
        private static IDisposable GetImageIntPtr(RawImage image, out IntPtr ptr)
        {
            var offset = image.Descriptor.Offset;

            switch (image.Descriptor.Encoding)
            {
                case Imaging.RawImage.Encoding.Luminance:
                    switch (image.Descriptor.Bits)
                    {
                        case 8:
                            var accessor8 = image.GetReadAccess<byte>();
                            ptr = accessor8.Ptr(offset);
                            return accessor8;
                        case 16:
                            var accessor16 = image.GetReadAccess<UInt16>();
                            ptr = accessor16.Ptr(offset);
                            return accessor16;               
                    }
                    // Luminance at another depth, for example 12 bits, breaks out here and reaches
                    // the throw below.
                    break;
                case Imaging.RawImage.Encoding.Float:
                    if (image.Descriptor.Bits == 32)
                    {
                        var accessor32 = image.GetReadAccess<float>();
                        ptr = accessor32.Ptr(offset);
                        return accessor32;
                    }
                    break;
                case Imaging.RawImage.Encoding.BGR:
                case Imaging.RawImage.Encoding.RGB:
                case Imaging.RawImage.Encoding.RGBA:
                case Imaging.RawImage.Encoding.BGRA:
                    // All four colour encodings share the Color accessor; their actual bit depth
                    // is checked only later, by PixelFormat.
                    var accessor = image.GetReadAccess<System.Drawing.Color>();
                    ptr = accessor.Ptr(offset);
                    return accessor;
            }

            throw new NotSupportedException("Image format not supported");
        }

        /// <summary>
        /// Maps encoding plus bit depth to the WPF format used by BitmapSource.Create. The accepted
        /// pairs are Luminance 8/16, Float 32, BGR 24/32, BGRA 32, RGB 24/48 and RGBA 64; any other
        /// pair, for example BGRA at 24 bits, throws NotSupportedException.
        /// </summary>
        private static System.Windows.Media.PixelFormat PixelFormat(RawImage image)
        {
            switch (image.Descriptor.Encoding)
            {
                case Imaging.RawImage.Encoding.Luminance:
                    switch (image.Descriptor.Bits)
                    {
                        case 8:
                            return System.Windows.Media.PixelFormats.Gray8;
                        case 16:
                            return System.Windows.Media.PixelFormats.Gray16;
                    }
                    break;
                case Imaging.RawImage.Encoding.Float:
                    if (image.Descriptor.Bits == 32)
                        return System.Windows.Media.PixelFormats.Gray32Float;
                    break;
                case Imaging.RawImage.Encoding.BGR:
                    switch (image.Descriptor.Bits)
                    {
                        case 24:
                            return System.Windows.Media.PixelFormats.Bgr24;
                        case 32:
                            return System.Windows.Media.PixelFormats.Bgr32;
                    }
                    break;
                case Imaging.RawImage.Encoding.BGRA:
                    if (image.Descriptor.Bits == 32)
                        return System.Windows.Media.PixelFormats.Bgra32;
                    break;
                case Imaging.RawImage.Encoding.RGB:

                    switch (image.Descriptor.Bits)
                    {
                        case 24:
                            return System.Windows.Media.PixelFormats.Rgb24;
                        case 48:
                            return System.Windows.Media.PixelFormats.Rgb48;
                    }
                    break;
                case Imaging.RawImage.Encoding.RGBA:
                    if (image.Descriptor.Bits == 64)
                        return System.Windows.Media.PixelFormats.Rgba64;
                    break;
            }

            throw new NotSupportedException("Image format not supported");
        }
        #endregion

        #endregion Save Adorned image

        #region Load Adorned image

        /// <summary>
        /// Load AdornedImage from disk
        /// </summary>
        /// <param name="packageFileName">File to load from</param>
        /// <returns>Adorned image</returns>
        public static AdornedImage Load(string packageFileName)
        {
            // Without a format argument the file is always read as TIFF, whatever its extension.
            return Load(packageFileName, ImageFormat.Tif);
        }

        /// <summary>
        /// Load AdornedImage from disk
        /// </summary>
        /// <param name="packageFileName">File to load from</param>
        /// <returns>Adorned image</returns>
        public static AdornedImage Load(string packageFileName, ImageFormat format = ImageFormat.Tif)
        {
            // Validated before taking the lock, so an empty or null path fails here for every
            // format.
            if (string.IsNullOrEmpty(packageFileName))
                throw new NotSupportedException("Path " + packageFileName + " to image file is incorrect.");

            // Uses the same lock as Save, so a load never overlaps a save made through these
            // methods.
            lock (mImageSaveLock)
            {
                switch (format)
                {
                    case ImageFormat.Tif:
                        return LoadFromTif(packageFileName);
                    case ImageFormat.Jpg:
                        return LoadFromJpg(packageFileName);
                    case ImageFormat.Png:
                        return LoadFromPng(packageFileName);
                    case ImageFormat.ByExtension:
                        return LoadByExtension(packageFileName);
                    default:
                        throw new ArgumentOutOfRangeException(format.ToString(), format, null);
                }
            }
        }

        private static AdornedImage LoadByExtension(string packageFileName)
        {
            // Lower-cased as in AutoSave. Null is not checked here, but Load, the only caller, has
            // already rejected null and empty paths.
            var type = Path.GetExtension(packageFileName).ToLower();
            if (type == null)
                throw new NotSupportedException("Path doesn't contain file type");

            switch (type)
            {
                case ".tif":
                case ".tiff":
                    return LoadFromTif(packageFileName);
                case ".jpg":
                case ".jpeg":
                    return LoadFromJpg(packageFileName);
                case ".png":
                    return LoadFromPng(packageFileName);
                default:
                    throw new NotSupportedException("Image type " + type + " is not supported");
            }
        }

        /// <summary>
        /// Reads the first frame's pixels and two EXIF strings: tag 34683 as serialized quantified
        /// metadata, and tag 34682 as rawContext, the string SaveToJpg stored from MetadataAsINI.
        /// </summary>
        private static AdornedImage LoadFromJpg(string packageFileName)
        {
            string rawMetadata = null;
            string rawContext = null;
            RawImage image = null;

            using (Stream imageStreamSource = new FileStream(packageFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // PreservePixelFormat keeps the file's own pixel format, so
                // ConvertFromBitmapSourceToRawImage sees the true channel count and depth rather
                // than a converted one.
                var decoder = new JpegBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                var bitmapFrame0 = decoder.Frames[0];

                // if the jpg image has metadata then read the metadata
                if (bitmapFrame0.Metadata is BitmapMetadata metadata)
                {
                    // read the meta data
                    rawMetadata = metadata.GetQuery("/app1/ifd/exif:{uint=34683}") as string;      // xml tag
                    rawContext = metadata.GetQuery("/app1/ifd/exif:{uint=34682}") as string;     //ini tag
                }

                // Conversion happens inside the using, while the file stream is still open.
                image = ConvertFromBitmapSourceToRawImage(bitmapFrame0);
            }

            Memento context = null;
            IMetadataQuantified metadataQuantified = null;
            // Both parses share one catch that discards the exception. If metadata deserialization
            // throws, the context is never tried; if only the context parse throws,
            // metadataQuantified keeps its value and context stays null.
            try
            {
                if (!string.IsNullOrEmpty(rawMetadata))
                {
                    metadataQuantified = MetadataQuantified.Deserialize(rawMetadata);
                }
                if (!String.IsNullOrEmpty(rawContext))
                {
                    // rawContext is parsed as XML into a MementoItemCollection. When that succeeds
                    // and no metadata was found, the metadata is derived from the context instead.
                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(MementoItemCollection));
                    using (var mStream = new MemoryStream())
                    {
                        // The writer is flushed and the stream rewound so the serializer starts at
                        // the first byte; without Position = 0 it would start at the end and find
                        // nothing.
                        StreamWriter writer = new StreamWriter(mStream);
                        writer.Write(rawContext);
                        writer.Flush();
                        mStream.Position = 0;
                        context = new Memento((MementoItemCollection)serializer.Deserialize(mStream));
                        if (metadataQuantified == null)
                        {
                            metadataQuantified = Memento.ConvertToMetadata(context);
                        }
                    }
                }

            }
            catch { }

            // The raw string is kept in ContextAsString even when it failed to parse, and
            // IsValidRendarioImage is set to true for every JPEG.
            return new AdornedImage(image, context, metadataQuantified)
            {
                ContextAsString = String.IsNullOrEmpty(rawContext) ? String.Empty : rawContext,
                IsValidRendarioImage = true // to make this thing work with the installation
            };
        }

        /// <summary>
        /// Same flow as LoadFromJpg, but reads the two PNG text entries that SaveToPng writes. A
        /// failed parse here prints its message to the console instead of being discarded silently.
        /// </summary>
        private static AdornedImage LoadFromPng(string packageFileName)
        {
            string rawMetadata = null;
            string rawContext = null;
            RawImage image;
            using (Stream imageStreamSource = new FileStream(packageFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var decoder = new PngBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                var bitmapFrame0 = decoder.Frames[0];

                // if the png image has metadata then read the metadata
                if (bitmapFrame0.Metadata is BitmapMetadata metadata)
                {
                    // read the meta data
                    rawMetadata = metadata.GetQuery("/[0]Text/Metadata") as string;      // xml tag
                    rawContext = metadata.GetQuery("/[1]Text/MetadataAsINI") as string;     //ini tag

                }
                // Rewinds the source stream before the frame's pixels are copied out.
                imageStreamSource.Position = 0;
                image = ConvertFromBitmapSourceToRawImage(bitmapFrame0);
            }

            Memento context = null;
            IMetadataQuantified metadataQuantified = null;
            try
            {
                if (!string.IsNullOrEmpty(rawMetadata))
                {
                    metadataQuantified = MetadataQuantified.Deserialize(rawMetadata);
                }
                if (!String.IsNullOrEmpty(rawContext))
                {
                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(MementoItemCollection));
                    using (var mStream = new MemoryStream())
                    {
                        StreamWriter writer = new StreamWriter(mStream);
                        writer.Write(rawContext);
                        writer.Flush();
                        mStream.Position = 0;
                        context = new Memento((MementoItemCollection)serializer.Deserialize(mStream));
                        if (metadataQuantified == null)
                        {
                            metadataQuantified = Memento.ConvertToMetadata(context);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            // As with JPEG, every PNG loads with IsValidRendarioImage set to true.
            return new AdornedImage(image, context, metadataQuantified)
            {
                ContextAsString = String.IsNullOrEmpty(rawContext) ? String.Empty : rawContext,
                IsValidRendarioImage = true // to make this thing work with the installation
            };
        }

        /// <summary>
        /// Load a Tiff file from file system.
        /// </summary>
        /// <param name="packageFileName">File path of tiff file.</param>
        /// <returns>Tiff file from file system into an adorned image</returns>
        private static AdornedImage LoadFromTif(string packageFileName)
        {
            // Reads XmlPrivateData as metadata, XlPrivateData as Base64 context XML and
            // XtPrivateData as ContextAsString. If the metadata parses, the context is tried
            // separately and a failure there leaves memento null. If the metadata fails, the
            // context is decoded and the metadata derived from it; if that fails too, the outer
            // catch leaves both null. An empty XmlPrivateData skips both.
            AdornedImage image = null;

            using (var inputStream = new TiffFileReader(packageFileName))
            {
                Memento memento = null;
                IMetadataQuantified metadata = null;
                try
                {
                    if (inputStream.RendarioXmlPrivateData != string.Empty)
                    {
                        try
                        {
                            metadata = MetadataQuantified.Deserialize(inputStream.RendarioXmlPrivateData);
                            try
                            {
                                if (!String.IsNullOrEmpty(inputStream.RendarioXlPrivateData))
                                {
                                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(MementoItemCollection));
                                    var ms = new MemoryStream(System.Convert.FromBase64String(inputStream.RendarioXlPrivateData));
                                    memento = new Memento((MementoItemCollection)serializer.Deserialize(ms));
                                }
                            }
                            catch
                            {
                            }
                        }
                        catch
                        {
                            // Fallback used when the metadata string doesn't deserialize; any
                            // exception raised here ends at the outer catch.
                            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(MementoItemCollection));
                            var ms = new MemoryStream(System.Convert.FromBase64String(inputStream.RendarioXlPrivateData));
                            memento = new Memento((MementoItemCollection)serializer.Deserialize(ms));
                            metadata = Memento.ConvertToMetadata(memento);
                        }
                    }
                }
                catch { }



                // Pixels are read after the metadata, still inside the using, and the result is
                // built even when both metadata and memento are null.
                image = new AdornedImage(inputStream.Read(), memento, metadata);
                try
                {
                    image.ContextAsString = inputStream.RendarioXtPrivateData == null ? String.Empty : inputStream.RendarioXtPrivateData;
                }
                catch { }
                // Validity comes from the TIFF reader here, unlike the JPEG and PNG loaders, which
                // always set it to true.
                image.IsValidRendarioImage = inputStream.IsValidRendarioImage;
            }
            return image;
        }

        /// <summary>
        /// Copies a WPF bitmap into a new ReadWrite RawImage. Per-plane depth is total bits divided
        /// by channel masks: Bgr24 gives 24 / 3 = 8 bits (1 byte), and Gray16 gives 16 / 1 = 16
        /// bits (2 bytes). The supported results are 8-bit luminance, 8-bit 3- and 4-channel
        /// colour, and 16-bit luminance.
        /// </summary>
        private static RawImage ConvertFromBitmapSourceToRawImage(BitmapSource bitmapSource)
        {
            var masks = bitmapSource.Format.Masks;
            var totalBitsPerPixel = bitmapSource.Format.BitsPerPixel; //all planes
            var bitsPerPixel = totalBitsPerPixel / masks.Count; // per plane
            var width = bitmapSource.PixelWidth;
            var height = bitmapSource.PixelHeight;
            var numberOfBytesPerPlanePixel = bitsPerPixel / 8;
            // Rows are packed with no padding: a 100-pixel-wide Bgr24 image gives a stride of 300,
            // and the array holds exactly stride × height bytes, which CopyPixels fills starting
            // from the top-left.
            var stride = width * masks.Count * numberOfBytesPerPlanePixel;
            var pixelDataArray = new byte[width * height * masks.Count * numberOfBytesPerPlanePixel];
            var rect = new Int32Rect(0, 0, width, height);
            bitmapSource.CopyPixels(rect, pixelDataArray, stride, 0);

            // Any exception inside, including the NotSupportedExceptions thrown for unsupported
            // layouts, is rethrown as a new NotSupportedException that carries only the inner
            // message.
            try
            {
                if (numberOfBytesPerPlanePixel == 1)
                {
                    // 1 byte per plane
                    if (masks.Count == 1)
                    {
                        // luminance 8 bits
                        var image = new RawImage(width, height, Imaging.RawImage.Encoding.Luminance, (bitsPerPixel * masks.Count), RawImage.Access.ReadWrite);
                        // With one mask, the x step and the inner offset loop reduce to one byte
                        // per pixel, copied in row order.
                        var writeAccess = image.GetWriteAccess<byte>();
                        var wptr = 0;
                        for (var yindex = 0; yindex < height; yindex++)
                            for (var xindex = 0; xindex < width; xindex += masks.Count)
                                for (var offset = 0; offset < masks.Count; offset++)
                                {
                                    writeAccess[yindex, xindex + offset] = pixelDataArray[wptr];
                                    wptr++;
                                }
                        return image;
                    }


                    if (masks.Count == 3)
                    {
                        // RGB 8 bits per plane
                        var image = new Imaging.RawImage(width, height, Imaging.RawImage.Encoding.RGB, (bitsPerPixel * masks.Count), RawImage.Access.ReadWrite);
                        // The bytes at offsets 0, 1 and 2 become blue, green and red, and each
                        // Color is opaque: bytes 10, 20, 30 give R 30, G 20, B 10.
                        var writeAccess = image.GetWriteAccess<System.Drawing.Color>();
                        var wptr = 0;
                        for (var yindex = 0; yindex < height; yindex++)
                            for (var xindex = 0; xindex < width; xindex++)
                            {
                                // Fill the raw image RGB 32 pix from 8 by 8 by 8
                                writeAccess[yindex, xindex] = Color.FromArgb(pixelDataArray[wptr + 2],
                                                                             pixelDataArray[wptr + 1],
                                                                             pixelDataArray[wptr]);
                                wptr += masks.Count;
                            }
                        return image;
                    }
                    if (masks.Count == 4)
                    {
                        // RGBA 8 bits per plane
                        var image = new Imaging.RawImage(width, height, Imaging.RawImage.Encoding.RGBA, (bitsPerPixel * masks.Count), RawImage.Access.ReadWrite);
                        // Four bytes per pixel are read with offsets 0 to 3 mapped to blue, green,
                        // red and alpha.
                        var writeAccess = image.GetWriteAccess<System.Drawing.Color>();
                        var wptr = 0;
                        for (var yindex = 0; yindex < height; yindex++)
                            for (var xindex = 0; xindex < width; xindex++)
                            {
                                // Fill the raw image RGB 32 pix from 8 by 8 by 8
                                writeAccess[yindex, xindex] = Color.FromArgb(pixelDataArray[wptr + 3],
                                                                             pixelDataArray[wptr + 2],
                                                                             pixelDataArray[wptr + 1],
                                                                             pixelDataArray[wptr]);
                                wptr += masks.Count;
                            }
                        return image;
                    }
                }

                if (numberOfBytesPerPlanePixel == 2)
                {
                    // if the bits pe 2 bytes
                    if (masks.Count == 1)
                    {
                        // Luminance Image
                        var image = new Imaging.RawImage(width, height, Imaging.RawImage.Encoding.Luminance, (bitsPerPixel * masks.Count), RawImage.Access.ReadWrite);
                        // BitConverter combines each pixel's two bytes in the machine's byte
                        // order; on little-endian hardware byte 0 is the low byte, so bytes 0x34,
                        // 0x12 give 0x1234.
                        var writeAccess = image.GetWriteAccess<UInt16>();
                        // since each plane is a 16 bit we can use a UInt16 here
                        UInt16 temp16Bit = 0;
                        byte[] xBytes = new byte[2];

                        var wptr = 0;
                        for (var yindex = 0; yindex < height; yindex++)
                            for (var xindex = 0; xindex < width; xindex += masks.Count)
                            {
                                // copy the bytes in proper order
                                xBytes[0] = pixelDataArray[wptr];
                                xBytes[1] = pixelDataArray[wptr + 1];
                                temp16Bit = BitConverter.ToUInt16(xBytes, 0);
                                writeAccess[yindex, xindex] = temp16Bit;
                                wptr += numberOfBytesPerPlanePixel;
                            }

                        return image;

                    }

                    // 16-bit colour is refused explicitly, and the message is then wrapped by the
                    // catch below.
                    if (masks.Count == 3)
                    {
                        throw new NotSupportedException("RGB Image with 16bit per channel is not supported in RawImage. Please use 8bit per channel format.");
                    }
                }
                // Reached for any other combination, for example 2 channels of 8 bits or 4
                // channels of 16 bits.
                throw new NotSupportedException("Image format with " + masks.Count + " channels and " + numberOfBytesPerPlanePixel + " Byte(s) isn't supported.");
            }
            catch (Exception exception)
            {
                throw new NotSupportedException("Copy Image data from BitmaSource to RawImage was failed with exception: " + exception.Message);
            }
        }

        /// <summary>
        /// Reads the reader's IsValidRendarioImage getter through reflection on the TiffFileReader
        /// type in the assembly loaded by the name Rendario.Imaging.RawImage, and returns false if
        /// that getter is not found.
        /// </summary>
        static bool IsValidRendarioImage(TiffFileReader tiffFileReader)
        {
            var mi = System.Reflection.Assembly
                   .Load("Rendario.Imaging.RawImage")
                   .GetType("Rendario.Imaging.IO.TiffFileReader")
                   .GetMethod("get_IsValidRendarioImage");
            return (mi != null && (bool)mi.Invoke(tiffFileReader, null));
        }
        #endregion Load Adorned image

        #region OPC files (obsolete?)

        /// <summary>
        /// Save the image to the optimized container package
        /// </summary>
        /// <param name="packageFileName">Name of the OPC container</param>
        /// <param name="image">Image to save</param>
        public static void SaveOpc(string packageFileName, AdornedImage image)
        {
            SaveOpc(packageFileName, image, null);
        }

        /// <summary>
        /// Save the image to the optimized container package
        /// </summary>
        /// <param name="packageFileName">Name of the OPC container</param>
        /// <param name="image">Image to save</param>
        /// <param name="thumbSettings">Thumbnail parameters</param>
        public static void SaveOpc(string packageFileName, AdornedImage image, ThumbnailSettings thumbSettings)
        {
            // Writes an OPC package with Version.xml (ImageVersion 1.0) and Image.bin (the
            // RawImage's own stream form). Context/Context.xml is added only when Context is set,
            // and Context/Context.txt optionally with it. Quantified metadata and INI text are not
            // stored. FileMode.Create replaces any existing package.
            using (var opcPackage = System.IO.Packaging.Package.Open(packageFileName, FileMode.Create))
            {
                Uri partUri = System.IO.Packaging.PackUriHelper.CreatePartUri(new Uri("Version.xml", UriKind.Relative));
                var versionPart = opcPackage.CreatePart(partUri, "text/xml", System.IO.Packaging.CompressionOption.NotCompressed);
                var version = new ImageVersion { Major = 1, Minor = 0 };

                var serializer = new System.Xml.Serialization.XmlSerializer(version.GetType());
                serializer.Serialize(versionPart.GetStream(), version);

                partUri = System.IO.Packaging.PackUriHelper.CreatePartUri(new Uri("Image.bin", UriKind.Relative));
                var imagePart = opcPackage.CreatePart(partUri, "application/octet-stream", System.IO.Packaging.CompressionOption.NotCompressed);
                image.Image.ToStream(imagePart.GetStream());
                if (image.Context != null)
                {
                    partUri = System.IO.Packaging.PackUriHelper.CreatePartUri(new Uri("Context/Context.xml", UriKind.Relative));
                    var contextPart = opcPackage.CreatePart(partUri, "text/xml", System.IO.Packaging.CompressionOption.NotCompressed);
                    var contextSerializer = new System.Xml.Serialization.XmlSerializer(image.Context.Items.GetType());
                    contextSerializer.Serialize(contextPart.GetStream(), image.Context.Items);
                    // Context.txt is written only inside the Context branch, so a ContextAsString
                    // without a Context is not saved. Its bytes use Encoding.Default, which
                    // LoadOpc also uses.
                    if (image.ContextAsString != null)
                    {
                        partUri = System.IO.Packaging.PackUriHelper.CreatePartUri(new Uri("Context/Context.txt", UriKind.Relative));
                        var contextAsStringPart = opcPackage.CreatePart(partUri, "text/plain", System.IO.Packaging.CompressionOption.NotCompressed);
                        byte[] contextAsStringBytes = System.Text.Encoding.Default.GetBytes(image.ContextAsString);
                        contextAsStringPart.GetStream().Write(contextAsStringBytes, 0, contextAsStringBytes.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Load the image from the OPC container
        /// </summary>
        /// <param name="packageFileName">Name of the OPC container</param>
        /// <returns>Loaded image</returns>
        public static AdornedImage LoadOpc(string packageFileName)
        {
            // Image.bin is required, since GetPart throws if it is missing; both context parts are
            // optional and left null when absent.
            using (var opcPackage = System.IO.Packaging.Package.Open(packageFileName, FileMode.Open, FileAccess.Read))
            {
                Uri uri = System.IO.Packaging.PackUriHelper.CreatePartUri(new Uri("Image.bin", UriKind.Relative));
                RawImage image = RawImage.FromStream(opcPackage.GetPart(uri).GetStream(), RawImage.Access.ReadWrite);

                Memento memento = null;
                Uri contextPartUri = System.IO.Packaging.PackUriHelper.CreatePartUri(new Uri("Context/Context.xml", UriKind.Relative));

                if (opcPackage.PartExists(contextPartUri))
                {
                    var contextPart = opcPackage.GetPart(contextPartUri);
                    if (contextPart != null)
                    {
                        var serializer = new System.Xml.Serialization.XmlSerializer(typeof(MementoItemCollection));
                        memento = new Memento((MementoItemCollection)serializer.Deserialize(contextPart.GetStream()));
                    }
                }

                string contextAsString = null;
                Uri contextAsStringPartUri = System.IO.Packaging.PackUriHelper.CreatePartUri(new Uri("Context/Context.txt", UriKind.Relative));

                if (opcPackage.PartExists(contextAsStringPartUri))
                {
                    Stream contextAsStringStream = opcPackage.GetPart(contextAsStringPartUri).GetStream();

                    var contextBytes = new byte[contextAsStringStream.Length];

                    contextAsStringStream.Read(contextBytes, 0, (int)contextAsStringStream.Length);

                    contextAsString = System.Text.Encoding.Default.GetString(contextBytes);
                }

                // No quantified metadata is passed, since the package does not hold any.
                return new AdornedImage(image, memento) { ContextAsString = contextAsString };
            }
        }


        #endregion OPC files (obsolete?)
    }

}
