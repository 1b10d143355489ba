namespace Rendario.Imaging.IO
{
    /// <summary>
    /// Version of the OPC image package (its part Version.xml).
    /// </summary>
    public class ImageVersion
    {
        public int Major { get; set; }

        public int Minor { get; set; }
    }

    /// <summary>
    /// Thumbnail parameters of an OPC image package.
    /// </summary>
    public class ThumbnailSettings
    {
    }
}
