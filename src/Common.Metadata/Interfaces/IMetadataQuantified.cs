namespace Rendario.Common.Metadata.Interfaces.Quantified
{
    /// <summary>
    /// Metadata of an image whose values carry their units.
    /// </summary>
    public interface IMetadataQuantified
    {
        /// <summary>
        /// The metadata as XML, as the image files store it.
        /// </summary>
        string Serialize();
    }
}
