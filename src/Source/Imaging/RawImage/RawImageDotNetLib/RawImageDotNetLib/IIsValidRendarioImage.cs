namespace Rendario.Imaging
{
    /// <summary>
    /// Implemented by classes that know whether the data is valid.
    /// 
    /// This is a problem area... there is a "valid check" in the parsing in the raw image lib  we might not
    /// have to check it here if we are reading the data appropriately.  TFS 4808.  Test if we parsed
    /// the file with RawImageLib.  
    /// </summary>
    public interface IIsValidRendarioImage
    {
        /// <summary>
        /// Return whether data is valid or not.
        /// </summary>
        bool IsValidRendarioImage { get; set; }  // set; necessary for this to work with ImageAndMetadataIO
    }



}
