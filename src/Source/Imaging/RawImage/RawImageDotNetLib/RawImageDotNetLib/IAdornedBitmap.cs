using System.Drawing;
using Rendario.Common.Metadata.Interfaces.Quantified;


namespace Rendario.Imaging
{
    /// <summary>
    /// Adorned image with bitmap.
    /// </summary>
    public interface IAdornedBitmap
    {
        /// <summary>
        /// GDI+ bitmap paired with its metadata. Unlike IMicroscopeImageQuantified this interface
        /// is not IDisposable, so callers decide when the Bitmap is disposed.
        /// </summary>
        System.Drawing.Bitmap Image
        { get; set; }

        /// <summary>
        /// Metadata for the image
        /// </summary>
        IMetadataQuantified Metadata { get; set; }

        /// <summary>
        /// Microscope ini file as a string
        /// </summary>
        string MetadataAsINI
        { get; set; }
    }

}
