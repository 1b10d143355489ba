using Rendario.Common.Metadata.Interfaces.Quantified;

namespace Rendario.Imaging
{
    /// <summary>
    /// Represents a metadata for annotated images. 
    /// 
    /// In addition to that metadata 4624 requires minor updates in general. 
    /// </summary>
    public interface IMetadataImage
    {
        string MetadataAsINI { get; set; }

        /// <summary>
        /// Metadata for the image
        /// </summary>
        IMetadataQuantified Metadata
        {
            get;
        }

        /// <summary>
        /// Context of the image
        /// </summary>
        Memento Context
        {
            // SaveToTif checks for this interface and stores Context's items in the TIFF only when
            // Context is non-null.
            get;
        }


    }
}
