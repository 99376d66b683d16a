/*
 * Turns a base64 string into a stored image set. It decodes and type-checks the bytes, straightens
 * JPEG orientation and renders one copy per configured width. It then saves the original and every
 * copy under names derived from an MD5 of the content. Allowed formats and widths come from the
 * app settings manager, and both createSizes and the save loop walk the widths list in the same
 * order, so rendered copy i matches width i. Bad input ends as HTTP 415 or 400, and processing
 * failures as 500.
 */
using ImageProcessor;
using Noticeboard.BLL.V3.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Http;
using Briretro.BLL.Managers;

namespace Noticeboard.BLL.V3.Features
{
    public class UploadImage
    {
        private IFileStorageManager fileStorageManager;
        private IAppSettingsManager appSettingsManager;

        public UploadImage(IFileStorageManager fileStorageManager, IAppSettingsManager appSettingsManager)
        {
            this.fileStorageManager = fileStorageManager;
            this.appSettingsManager = appSettingsManager;
        }
        /// <summary>
        /// Request data; UploadImageAsync may overwrite preferredSize in place when it is not an
        /// allowed width.
        /// </summary>
        public class Options
        {
            public int? preferredSize;
            public string base64Image;

        }
        public async System.Threading.Tasks.Task<ImageLinks> UploadImageAsync(Options options)
        {
            var tempImage = new Noticeboard.BLL.V3.Models.Image();
            if (options.base64Image == null)
            {
                throw new HttpResponseException(System.Net.HttpStatusCode.UnsupportedMediaType);
            }
            try
            {
                // Trimming double quotes lets a body that still carries JSON string quotes decode;
                // any decode failure becomes 415.
                tempImage.Content = Convert.FromBase64String(options.base64Image.Trim('"'));
            }
            catch (Exception)
            {
                // it's not a base64 image...
                throw new HttpResponseException(System.Net.HttpStatusCode.UnsupportedMediaType);
            }
            tempImage.Links = new List<string>();
            tempImage.FileExtension = GetImageType(tempImage.Content);

            var imageSizes = appSettingsManager.AllowedFileSizes;
            // An unlisted preferred width snaps to the next larger allowed width, or to the
            // largest when it exceeds them all. With widths 320, 640 and 1280, 500 becomes 640,
            // 100 becomes 320 and 2000 becomes 1280.
            if (options.preferredSize.HasValue && !(imageSizes.Any(size => size.Equals(options.preferredSize))))
            {
                options.preferredSize = (options.preferredSize < imageSizes.Max()) ? imageSizes.Where(size => size > options.preferredSize).Min() : imageSizes.Max();
            }


            // Only JPEG is auto-rotated, and GetImageType yields .jpeg for image/jpeg. The rotated
            // bytes replace the content that is hashed and saved.
            if (tempImage.FileExtension == ".jpg" || tempImage.FileExtension == ".jpeg")
            {
                tempImage.Content = ensureCorrectOrientation(tempImage.Content);
            }
            var tempImageBytes = createSizes(tempImage.Content);
            // The lowercase hex MD5 of the final content plus the extension, so identical content
            // maps to the same storage path.
            tempImage.Hash = GetImageHash(tempImage.Content) + tempImage.FileExtension;
            fileStorageManager.Secure = false;
            var saved = fileStorageManager.SaveFile("imageUploads/" + tempImage.Hash, tempImage.Content);
            tempImage.Links.Add(saved.Url);
            Briretro.BLL.Objects.StorageFile picToDisplay = null;
            // Each copy is named hash_width plus the extension, using the hash of the full-size
            // content, so all sizes share one prefix. The links list the original first, then each
            // width in configured order.
            for (int i = 0; i < tempImageBytes.Count; i++)
            {
                tempImage.Hash = GetImageHash(tempImage.Content) + "_" + imageSizes[i].ToString() + tempImage.FileExtension;
                fileStorageManager.Secure = false;
                saved = fileStorageManager.SaveFile("imageUploads/" + tempImage.Hash, tempImageBytes[i]);
                // A null preferredSize never equals a width, so picToDisplay stays null and every
                // link is returned; otherwise only the matching copy's URL is returned.
                if (options.preferredSize.Equals(imageSizes[i]))
                {
                    picToDisplay = saved;
                }
                tempImage.Links.Add(saved.Url);
            }
            return new ImageLinks
            {
                Links = (picToDisplay == null ? tempImage.Links : new List<string> { picToDisplay.Url })
            };
        }

        /// <summary>
        /// Writes each hash byte as two lowercase hex digits and joins them into a 32-character
        /// string.
        /// </summary>
        private static string GetImageHash(byte[] contentBytes)
        {
            using (var md5 = MD5.Create())
            return md5
                .ComputeHash(contentBytes)
                .Select(b => b.ToString("x2"))
                .Aggregate((a, b) => a + b);
        }
        /// <summary>
        /// Finds the encoder whose FormatID matches the decoded image's raw format and turns its
        /// MIME type into an extension, e.g. image/png into .png. Any failure ends as 400: an
        /// undecodable image, no matching encoder or a disallowed type.
        /// </summary>
        private string GetImageType(byte[] contentBytes)
        {
            try
            {
                using (var ms = new MemoryStream(contentBytes))
                {
                    using (var imageItem = System.Drawing.Image.FromStream(ms))
                    {
                        var fileExt = ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == imageItem.RawFormat.Guid)
                    .MimeType.Replace("image/", ".");

                        // make sure we support the format...
                        if (!ValidateFileType(fileExt))
                        {
                            throw new HttpResponseException(System.Net.HttpStatusCode.BadRequest);
                        }
                        return fileExt;
                    }
                }
            }
            catch (Exception)
            {
                throw new HttpResponseException(System.Net.HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// Compares case-insensitively against the allowed types and throws 400 itself instead of
        /// returning false.
        /// </summary>
        private bool ValidateFileType(string fileType)
        {
            // make sure the file type is supported...
            if (!(appSettingsManager.AllowedImageTypes.Any(ext => fileType.Equals(ext, StringComparison.CurrentCultureIgnoreCase))))
            {
                throw new HttpResponseException(System.Net.HttpStatusCode.BadRequest);
            }
            return true;
        }
        private byte[] ensureCorrectOrientation(byte[] contentBytes)
        {
            try
            {
                // update orientation
                using (MemoryStream inStream = new MemoryStream(contentBytes))
                {
                    using (MemoryStream outStream = new MemoryStream())
                    {
                        using (var imageFactory = new ImageFactory(false))
                        {
                            // ImageProcessor's AutoRotate applies the EXIF orientation to the
                            // pixels; any failure becomes 500.
                            imageFactory.Load(inStream).AutoRotate().Save(outStream);
                            contentBytes = outStream.ToArray();
                            imageFactory.Dispose();
                        }
                    }
                }
                return contentBytes;
            }
            catch (System.Exception)
            {
                throw new HttpResponseException(System.Net.HttpStatusCode.InternalServerError);
            }
        }
        private List<byte[]> createSizes(byte[] contentByteIn)
        {
            var imageSizes = appSettingsManager.AllowedFileSizes;
            List<byte[]> tempImgs = new List<byte[]>();
            try
            {
                using (MemoryStream inStream = new MemoryStream(contentByteIn))
                {
                    using (MemoryStream outStream = new MemoryStream())
                    {
                        using (var imageFactory = new ImageFactory(false))
                        {
                            // Only the original width is read here; the image is disposed at once.
                            var origImg = System.Drawing.Image.FromStream(inStream);
                            int currentContentWidth = origImg.Width;
                            origImg.Dispose();
                            for (int i = 0; i < imageSizes.Count; i++)
                            {
                                // Rewinding input and clearing output on each pass stops one
                                // size's data from leaking into the next.
                                inStream.Position = 0;
                                outStream.SetLength(0);
                                // Widths at or above the original are never upscaled. With an
                                // 800-wide image and widths 320, 640 and 1280, the first two are
                                // resized and the 1280 entry holds the image re-encoded at 800.
                                if (imageSizes[i] < currentContentWidth)
                                {
                                    // A height of 0 lets ImageProcessor keep the aspect ratio
                                    // while fixing the width.
                                    Size imgSize = new Size(imageSizes[i], 0);
                                    imageFactory.Load(inStream).Resize(imgSize).Save(outStream);
                                    tempImgs.Add(outStream.ToArray());
                                    imageFactory.Dispose();
                                }
                                else
                                {
                                    if (outStream.Length == 0)
                                    {
                                        imageFactory.Load(inStream).Save(outStream);
                                    }
                                    tempImgs.Add(outStream.ToArray());
                                    imageFactory.Dispose();

                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                throw new HttpResponseException(System.Net.HttpStatusCode.InternalServerError);
            }
            return tempImgs;
        }


    }
}
