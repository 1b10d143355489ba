/*
 * Wraps a System.Drawing bitmap together with quantified metadata, an optional Memento and a
 * context string, and exposes the same pixels as a RawImage through an explicit interface
 * property. The data-contract attributes mark which members are serialized, and KnownType and
 * XmlInclude let the serializers resolve the concrete metadata type. Disposal releases only the
 * bitmap.
 */
namespace Rendario.Imaging
{
    using System;
    using System.Drawing;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;
    using Rendario.Common.Imaging.Interfaces;
    using Rendario.Common.Metadata;
    using Rendario.Common.Metadata.Interfaces.Quantified;

    [DataContract]
    [KnownType(typeof(MetadataQuantified))]
    [KnownType(typeof(Bitmap))]
    [Serializable]
    [XmlInclude(typeof(MetadataQuantified))]
    public class AdornedBitmap : IDisposable, IMetadataImage, IMicroscopeImageQuantified, IAdornedBitmap
    {
        #region Methods (2) 

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion Methods 

        #region Properties (8) 

        [DataMember]
        public string ContextAsString
        {
            get => this.contextAsString;
            set => this.contextAsString = value;
        }

        /// <summary>
        /// Reads and writes the same field as ContextAsString, so both serialized members carry one
        /// value and setting either one changes both.
        /// </summary>
        [DataMember]
        public string MetadataAsINI
        {
            // This is for backward compatibility
            get => this.contextAsString;

            set => this.contextAsString = value;
        }

        [DataMember]
        public bool IsValidRendarioImage { get; set; }

        [DataMember]
        public Bitmap Image
        {
            get => this.image;
            set => this.image = value;
        }

        /// <summary>
        /// Each get wraps the current bitmap in a new RawImage. Each set replaces the bitmap with a
        /// conversion of the given RawImage and does not dispose the previous bitmap.
        /// </summary>
        RawImage IMicroscopeImageQuantified.Image
        {
            get => new RawImage(this.image);
            set => this.image = value.ToBitmap();
        }

        /// <summary>
        /// Not marked DataMember, so the data-contract serializer leaves the metadata out.
        /// </summary>
        public IMetadataQuantified Metadata
        {
            get => this.metadata;
            set => this.metadata = value;
        }

        /// <summary>
        /// Returns the same object as Metadata.
        /// </summary>
        public IMetadataQuantified ContextAsMetadata => this.metadata;

        public Memento Context => this.context;

        #endregion Properties 

        #region Constructors (3) 

        public AdornedBitmap(Bitmap image, IMetadataQuantified metadata)
        {
            this.image = image;
            this.metadata = metadata;
        }

        public AdornedBitmap(Bitmap image, IMetadataQuantified metadata, Memento context, string imageContext)
        {
            this.image = image;
            this.metadata = metadata;
            this.contextAsString = imageContext;
            this.context = context;
        }

        public AdornedBitmap()
        {
        }

        #endregion Constructors 

        #region Fields (4) 

        private string contextAsString;
        private Bitmap image;
        private Memento context;
        private IMetadataQuantified metadata;

        #endregion Fields 

        #region Methods (1) 

        /// <summary>
        /// Only the bitmap is released, and metadata and context stay referenced. Nulling the field
        /// makes a second Dispose call do nothing, and the disposing flag is never read.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (this.image != null)
            {
                this.image.Dispose();
                this.image = null;
            }
        }

        #endregion Methods 
    }
}
