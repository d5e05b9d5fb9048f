/*
 * Decides whether a file can be used as a company logo. ValidateCompanyLogo applies checks in
 * order, from cheap to costly: existence, extension, size, decoded format, and finally pixel
 * dimensions. It returns false at the first failure. The helpers catch their own errors and return
 * neutral values (UNKNOWN, 0x0, 0 bytes), which the later checks then reject. A single shared
 * instance serves all callers because the class holds no per-call state.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace Utils
{
    public class CompanyLogoValidation
    {
        private static CompanyLogoValidation _instance = new CompanyLogoValidation();
        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes; files of exactly that size still pass.
        /// </summary>
        private static readonly double maxFileSize = 1024 * 1024 * 5;
        private static readonly int minimalHeight = 32;
        /// <summary>
        /// Compared after lower-casing, so ".PNG" and ".Jpg" are accepted.
        /// </summary>
        private static readonly string[] fileExtensions = new string[] { ".bmp", ".gif", ".ico", ".jpg", ".jpeg", ".png", ".wdp", ".tif", ".tiff" };
        public static CompanyLogoValidation Instance
        {
            get { return _instance; }
        }
        private enum ImageFormat
        {
            /// <summary>
            /// Unknown
            /// </summary>
            UNKNOWN,
            /// <summary>
            /// BMP
            /// </summary>
            BMP,
            /// <summary>
            /// GIF
            /// </summary>
            GIF,
            /// <summary>
            /// ICO
            /// </summary>
            ICO,
            /// <summary>
            /// JPEG
            /// </summary>
            JPG,
            /// <summary>
            /// PNG
            /// </summary>
            PNG,
            /// <summary>
            /// WDP
            /// </summary>
            WDP,
            /// <summary>
            /// TIFF
            /// </summary>
            TIFF,
        }
        /// <summary>
        /// Identifies the format from the decoder WPF picks for the file's contents, not from its
        /// extension. Unreadable or undecodable files give UNKNOWN.
        /// </summary>
        private ImageFormat GetImageFormat(string fileName)
        {
            ImageFormat result = ImageFormat.UNKNOWN;
            try
            {
                using (FileStream ms = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    BitmapDecoder decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.Default);
                    if (decoder is PngBitmapDecoder)
                    {
                        result = ImageFormat.PNG;
                    }
                    else if (decoder is JpegBitmapDecoder)
                    {
                        result = ImageFormat.JPG;
                    }
                    else if (decoder is GifBitmapDecoder)
                    {
                        result = ImageFormat.GIF;
                    }
                    else if (decoder is BmpBitmapDecoder)
                    {
                        result = ImageFormat.BMP;
                    }
                    else if (decoder is TiffBitmapDecoder)
                    {
                        result = ImageFormat.TIFF;
                    }
                    else if (decoder is IconBitmapDecoder)
                    {
                        result = ImageFormat.ICO;
                    }
                    else if (decoder is WmpBitmapDecoder)
                    {
                        result = ImageFormat.WDP;
                    }
                    else
                    {
                        result = ImageFormat.UNKNOWN;
                    }
                }
            }
            catch
            {
                result = ImageFormat.UNKNOWN;
            }
            return result;
        }
        /// <summary>
        /// Loads the image to read its pixel size. Any load failure returns 0x0.
        /// </summary>
        private System.Windows.Size GetImageDimension(string fileName)
        {
            System.Windows.Size result = new System.Windows.Size(0, 0);
            try
            {
                BitmapImage bmpImg = new BitmapImage(new System.Uri(fileName, System.UriKind.RelativeOrAbsolute));
                result.Width = bmpImg.PixelWidth;
                result.Height = bmpImg.PixelHeight;
            }
            catch
            {
            }
            return result;
        }
        private long GetFileSize(string fileName)
        {
            long size = 0;
            try
            {
                FileInfo fileInfo = new FileInfo(fileName);
                size = fileInfo.Length;
            }
            catch
            {
                size = 0;
            }
            return size;
        }
        /// <summary>
        /// Never throws; every failure, whether a rejected check or an exception, yields false.
        /// </summary>
        public bool ValidateCompanyLogo(string fileName)
        {
            bool result = false;
            try
            {
                // file exist
                if (!File.Exists(fileName))
                {
                    return result;
                }

                // extension required
                string fileExtension = Path.GetExtension(fileName);
                if (string.IsNullOrEmpty(fileExtension))
                {
                    return result;
                }

                // extension allowed
                string extension = fileExtension.ToLower();
                if (!fileExtensions.Contains(extension))
                {
                    return result;
                }

                // file size not larger than 5MB
                long fileSize = GetFileSize(fileName);
                // A size of 0 also covers an unreadable file, because GetFileSize returns 0 on
                // error.
                if (fileSize <= 0 || fileSize > maxFileSize)
                {
                    return result;
                }

                // image format should be a known one
                ImageFormat format = GetImageFormat(fileName);
                if (!Enum.IsDefined(typeof(ImageFormat), format))
                {
                    return result;
                }

                // width to height ratio between 1 and 4, minimal height required
                System.Windows.Size imageSize = GetImageDimension(fileName);
                // Width over height must lie in [1, 4] and height must be at least 32 pixels. For
                // example 128x64 gives 2 and passes. 250x50 gives 5 and fails. 64x16 gives 4 but
                // fails on height. A failed size read gives 0x0, which the height check rejects.
                if (imageSize.Width / imageSize.Height < 1 || imageSize.Width / imageSize.Height > 4 ||
                    imageSize.Height < minimalHeight)
                {
                    return result;
                }

                result = true;
            }
            catch
            {
                result = false;
            }
            return result;
        }
    }
}
