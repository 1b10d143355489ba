using Rendario.Imaging;
using Rendario.Common.Metadata.Interfaces.Quantified;

namespace Rendario.Common.Imaging.Interfaces
{
    /// <summary>
    /// In addition to ImageAndMetadata this version of an IMetadata requires 
    /// RawImage and adds support for a much richer type of metadata.
    /// 
    /// The base ImageAndMetadata also support a richer type of metadata
    /// called ImageMetadata.  The problem with ImageMetadata is that it has 
    /// evolved into a haphazard architect and in order to ensure that it 
    /// remains a viable option through the various systems, we need to create
    /// a new type of metadata.  
    /// 
    /// Further, this new metadata IMetadataQuantfiied does not descend from
    /// ImageMetadata either.  It is desireable to keep the number of metadata
    /// types as small as possible.
    /// 
    /// To perform a deep copy, each member below needs to be deeply copied
    /// Image and Metadata need to be handled since they do not yet support
    /// deep copy. Ideally they will be given what is known as a self described/
    /// object graph copy.  Membershave have been given this type of support.
    /// </summary>
    public interface IMicroscopeImageQuantified : System.IDisposable
    {
        /// <summary>
        /// An image
        /// </summary>
        Rendario.Imaging.RawImage Image
        { get; set; }

        /// <summary>
        /// Data about the image including the association of units to values.
        /// </summary>
        IMetadataQuantified Metadata
        { get; set; }

        /// <summary>
        /// In addition to Metadata we might have a microscope  that overrides
        /// Metadata to use Microscope .ini as the metadata
        /// </summary>
        string MetadataAsINI
        { get; set; }

        /// <summary>
        /// True if this image is a valid RENDARIO image
        /// </summary>
        bool IsValidRendarioImage
        { get; set; }

    }


}
