/*
 * Bundles a RawImage with quantified metadata, an optional Memento and a context string, as the
 * RawImage counterpart of AdornedBitmap. The constructors chain, each adding one more piece on top
 * of the image, and disposing releases only the RawImage. The image, the context string and the
 * validity flag are data members, while metadata and the Memento stay out of the data contract.
 */
namespace Rendario.Imaging
{
    using System;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;
    using Rendario.Common.Imaging.Interfaces;
    using Rendario.Common.Metadata;
    using Rendario.Common.Metadata.Interfaces.Quantified;

    [DataContract]
    [KnownType(typeof(MetadataQuantified))]
    [KnownType(typeof(RawImage))]
    [KnownType(typeof(RawImage.Encoding))]
    [Serializable]
    [XmlInclude(typeof(MetadataQuantified))]
    public class AdornedImage : IDisposable, IMicroscopeImageQuantified, IMetadataImage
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
        /// Shares the field behind ContextAsString, so either name reads and writes the same text.
        /// </summary>
        [DataMember]
        public string MetadataAsINI
        {
            // This is for backward compatibility
            get => this.contextAsString;

            set => this.contextAsString = value;
        }

        [DataMember]
        public RawImage Image
        {
            get => this.image;
            set => this.image = value;
        }

        public Memento Context => this.context;

        [DataMember]
        public bool IsValidRendarioImage { get; set; }

        public IMetadataQuantified Metadata
        {
            get => this.metadata;
            set => this.metadata = value;
        }

        #endregion Properties 

        #region Constructors (5) 

        public AdornedImage(RawImage image)
        {
            this.image = image;
        }

        public AdornedImage(RawImage image, Memento context) : this(image)
        {
            this.context = context;
        }

        public AdornedImage(RawImage image, Memento context, string imageContext) : this(image, context)
        {
            this.contextAsString = imageContext;
        }

        /// <summary>
        /// Runs through the three shorter constructors in turn, setting the image, then the
        /// context, then the context string, and finally the metadata. Omitting imageContext leaves
        /// ContextAsString null.
        /// </summary>
        public AdornedImage(RawImage image, Memento context, IMetadataQuantified metadata, string imageContext = null) : this(image, context, imageContext)
        {
            this.metadata = metadata;
        }

        public AdornedImage()
        {
        }

        #endregion Constructors 

        #region Fields (4) 

        private string contextAsString;
        private RawImage image;
        private Memento context;
        private IMetadataQuantified metadata;

        #endregion Fields 

        #region Methods (1)

        /// <summary>
        /// Metadata and context are not disposed. Nulling the field makes repeated Dispose calls do
        /// nothing further, and the disposing argument is never read.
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
