/*
 * Reads and writes a TIFF watermark and two text tags used by the adorned image types. On save, it
 * computes the watermark as an MD5 hash over a fixed UTF-8 prefix followed by the raw pixels and
 * stores it under an EXIF sub-query. It then writes the XML and XT strings into their own IFD tags
 * and encodes the image uncompressed. On read, it recomputes the hash from the decoded pixels and
 * compares it with the stored one, so any pixel change since saving makes the flag false, and
 * returns the two tag strings, or null where they are absent.
 */
namespace Rendario.Imaging
{
	using System.IO;
	using System.Security.Cryptography;
	using System.Text;
	using System.Windows;
	using System.Windows.Media.Imaging;

	internal class RendarioTiffMetadata
	{
		public string XmlString
		{
			get;
			set;
		}
		public string XtString
		{
			get;
			set;
		}
		public bool IsValidRendarioImage
		{
			get;
			set;
		}
	}
	internal static class RendarioTiffHelper
	{
		private const string WatermarkTag = "/ifd/{ushort=34665}/{ushort=42016}";
		private const string XmlTag = "34683";
		private const string XtTag = "34682";
		public static RendarioTiffMetadata ReadTiff(BitmapSource bitmapFrame)
		{
			RendarioTiffMetadata metadata = new RendarioTiffMetadata();

			if (bitmapFrame.Metadata is BitmapMetadata bitmapMetadata)
			{
			    // With no stored watermark, the flag stays false.
			    if (bitmapMetadata.GetQuery(WatermarkTag) is string watermark)
			    {
			        var isValidRendarioImage = string.Equals(GetWaterMark(bitmapFrame), watermark);
			        metadata.IsValidRendarioImage = isValidRendarioImage;
			    }

			    metadata.XmlString = ReadRendarioSpecificMetadata(bitmapMetadata, XmlTag);
			    metadata.XtString = ReadRendarioSpecificMetadata(bitmapMetadata, XtTag);
            }

			return metadata;
		}

    public static RendarioTiffMetadata ReadTiff(string filePath)
    {
      using (Stream tiffStreamSource = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
      {
        var decoder = new TiffBitmapDecoder(tiffStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        BitmapSource bitmapFrame = decoder.Frames[0];
        var metadata = ReadTiff(bitmapFrame);
        tiffStreamSource.Dispose();
        return metadata;
      }
    }
    public static void SaveTiff(string filePath, BitmapSource image, string xmlData = null, string xtData = null)
		{
			using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
			{
				string watermark = GetWaterMark(image);
				BitmapMetadata bitmapMetaData = new BitmapMetadata("tiff");
				// The EXIF sub-block has to exist before a query below it can be set, so a fresh
				// metadata object gets one created here.
				if (!bitmapMetaData.ContainsQuery(WatermarkTag))
				{
					BitmapMetadata exifData = new BitmapMetadata("exif");
					bitmapMetaData.SetQuery("/ifd/{ushort=34665}", exifData);
				}
				bitmapMetaData.SetQuery(WatermarkTag, watermark);

				WriteRendarioSpecificMetadata(bitmapMetaData, XmlTag, xmlData);
				WriteRendarioSpecificMetadata(bitmapMetaData, XtTag, xtData);

				TiffBitmapEncoder encoder = new TiffBitmapEncoder()
				{
					Compression = TiffCompressOption.None,
					Frames =
					{
						BitmapFrame.Create(image, null, bitmapMetaData, null)
					}
				};
				encoder.Save(fileStream);
				fileStream.Dispose();
			}
		}

		private static string ReadRendarioSpecificMetadata(BitmapMetadata metaData, string tag)
		{
			var query = "/ifd/{ushort=" + tag + "}";
			if (metaData.GetQuery(query) is string data)
			{
				return data;
			}

			return null;
		}

		/// <summary>
		/// A null or empty value removes any existing tag instead of writing an empty string.
		/// </summary>
		private static void WriteRendarioSpecificMetadata(BitmapMetadata metaData, string tag, string value)
		{
			var query = "/ifd/{ushort=" + tag + "}";
			if (!string.IsNullOrEmpty(value))
			{
				metaData.SetQuery(query, value);
			}
			else if (metaData.ContainsQuery(query))
			{
				metaData.RemoveQuery(query);
			}
		}

		/// <summary>
		/// The hashed buffer holds the prefix bytes first, then the rows packed at width * bytes
		/// per pixel, starting at the prefix length as offset. Example: a 10 x 10 Gray8 image with
		/// an n-byte prefix hashes 100 + n bytes.
		/// </summary>
		private static string GetWaterMark(BitmapSource bmp)
		{
			var hasher = new MD5CryptoServiceProvider();
			hasher.Initialize();
			var buffer = Encoding.UTF8.GetBytes("Rendario Company");

			var bytesPerPixel = bmp.Format.BitsPerPixel / 8;

			byte[] byteData = new byte[bmp.PixelWidth * bmp.PixelHeight * bytesPerPixel + buffer.Length]; //Allocate buffer for image
			for (int i = 0; i < buffer.Length; i++)
			{
				byteData[i] = buffer[i];
			}
			bmp.CopyPixels(new Int32Rect(0, 0, bmp.PixelWidth, bmp.PixelHeight), byteData, bmp.PixelWidth * bytesPerPixel, buffer.Length);

			return ByteArrayToString(hasher.ComputeHash(byteData));
		}

		/// <summary>
		/// Reads the 16-byte hash as four 32-bit words in machine byte order and writes each as
		/// uppercase hex without leading zeros. A word of 0x00000ABC becomes "ABC", so the result
		/// can be shorter than 32 characters.
		/// </summary>
		internal static string ByteArrayToString(byte[] ba)
		{
			var hex = new StringBuilder(ba.Length * 2);
			for (int i = 0; i < 4; i++)
			{
				hex.AppendFormat("{0:X}", System.BitConverter.ToUInt32(ba, i * 4));
			}
			return hex.ToString().ToUpper();
		}
	}
}
