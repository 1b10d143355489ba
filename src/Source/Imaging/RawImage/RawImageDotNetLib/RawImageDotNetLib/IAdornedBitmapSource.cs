using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using BitmapSource = System.Windows.Media.Imaging.BitmapSource;
using Rendario.Common.Metadata.Interfaces.Quantified;

namespace Rendario.Imaging
{

    /// <summary>
    /// An adorned bitmap.
    /// </summary>
    public interface IAdornedBitmapSource : IIsValidRendarioImage
    {

        /// <summary>
        /// The bitmap portion of the adorned bitmap.
        /// </summary>
        BitmapSource Image { get; set; }

        /// <summary>
        /// The pixel data
        /// </summary>
        Byte[] PixelData { get; }

        /// <summary>
        /// Return the image context as a string.
        /// </summary>
        /// <returns>Image context as a string</returns>
        String ContextAsString { get; set; }

        /// <summary>
        /// Metadata for the image
        /// </summary>
        IMetadataQuantified Metadata { get; set; }


        /// <summary>
        /// Writes the image to filePath. The interface fixes neither the file format nor which of
        /// Metadata, ContextAsString and PixelData go into the file.
        /// </summary>
        void Save(string filePath);
    }
}
