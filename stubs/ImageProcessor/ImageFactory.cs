// Stand-in for ImageProcessor 2.x (ImageProcessor.ImageFactory): load, EXIF auto-rotate, resize, save over System.Drawing (libgdiplus on Mono)
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace ImageProcessor
{
    /// <summary>Fluent image pipeline: Load, AutoRotate, Resize, Save. Reusable after Dispose (Load again).</summary>
    public class ImageFactory : IDisposable
    {
        private const int OrientationId = 0x0112;
        private const long JpegQuality = 90;

        private readonly bool preserveExifData;
        private Image image;
        private MemoryStream source;
        private ImageFormat format;
        private int orientation;

        public ImageFactory(bool preserveExifData = false)
        {
            this.preserveExifData = preserveExifData;
        }

        /// <summary>The current image (null before Load or after Dispose).</summary>
        public Image Image
        {
            get { return image; }
        }

        /// <summary>Reads the stream from its current position; keeps the original format for Save.</summary>
        public ImageFactory Load(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            Release();
            source = new MemoryStream();
            stream.CopyTo(source);
            source.Position = 0;
            image = Image.FromStream(source);
            format = KnownFormat(image.RawFormat);
            orientation = ReadOrientation(image, source.ToArray());
            return this;
        }

        /// <summary>Turns the image upright according to EXIF orientation (0x0112); applied once per Load.</summary>
        public ImageFactory AutoRotate()
        {
            EnsureLoaded();
            RotateFlipType flip;
            switch (orientation)
            {
                case 2: flip = RotateFlipType.RotateNoneFlipX; break;
                case 3: flip = RotateFlipType.Rotate180FlipNone; break;
                case 4: flip = RotateFlipType.RotateNoneFlipY; break;
                case 5: flip = RotateFlipType.Rotate90FlipX; break;
                case 6: flip = RotateFlipType.Rotate90FlipNone; break;
                case 7: flip = RotateFlipType.Rotate270FlipX; break;
                case 8: flip = RotateFlipType.Rotate270FlipNone; break;
                default: return this;
            }
            image.RotateFlip(flip);
            orientation = 1;
            if (image.PropertyIdList.Contains(OrientationId))
            {
                PropertyItem item = image.GetPropertyItem(OrientationId);
                item.Value = new byte[] { 1, 0 };
                image.SetPropertyItem(item);
            }
            return this;
        }

        /// <summary>Resizes to the size; a 0 width or height keeps the aspect ratio.</summary>
        public ImageFactory Resize(Size size)
        {
            EnsureLoaded();
            int width = size.Width, height = size.Height;
            if (width <= 0 && height <= 0)
            {
                return this;
            }
            if (width <= 0)
            {
                width = Math.Max(1, (int)Math.Round((double)image.Width * height / image.Height));
            }
            else if (height <= 0)
            {
                height = Math.Max(1, (int)Math.Round((double)image.Height * width / image.Width));
            }
            var target = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(target))
            using (var attributes = new ImageAttributes())
            {
                graphics.CompositingMode = CompositingMode.SourceCopy;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                graphics.DrawImage(image, new Rectangle(0, 0, width, height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
            }
            Replace(target);
            return this;
        }

        /// <summary>Writes the image at the stream's current position, in the format it was loaded with.</summary>
        public ImageFactory Save(Stream stream)
        {
            EnsureLoaded();
            if (!preserveExifData)
            {
                foreach (int id in image.PropertyIdList)
                {
                    image.RemovePropertyItem(id);
                }
            }
            ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == format.Guid);
            if (codec != null && format.Guid == ImageFormat.Jpeg.Guid)
            {
                using (var parameters = new EncoderParameters(1))
                {
                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, JpegQuality);
                    image.Save(stream, codec, parameters);
                }
            }
            else
            {
                image.Save(stream, format);
            }
            return this;
        }

        public void Dispose()
        {
            Release();
        }

        private void Replace(Image next)
        {
            if (preserveExifData)
            {
                foreach (PropertyItem item in image.PropertyItems.Where(p => p.Id != OrientationId))
                {
                    next.SetPropertyItem(item);
                }
            }
            image.Dispose();
            image = next;
        }

        private void EnsureLoaded()
        {
            if (image == null)
            {
                throw new InvalidOperationException("No image loaded: call Load first.");
            }
        }

        private void Release()
        {
            if (image != null)
            {
                image.Dispose();
                image = null;
            }
            if (source != null)
            {
                source.Dispose();
                source = null;
            }
        }

        // GDI+ exposes the tag; libgdiplus may not, so the JPEG APP1 (Exif) segment is read directly as well
        private static int ReadOrientation(Image img, byte[] data)
        {
            if (img.PropertyIdList.Contains(OrientationId))
            {
                byte[] value = img.GetPropertyItem(OrientationId).Value;
                return value != null && value.Length >= 2 ? BitConverter.ToUInt16(value, 0) : 1;
            }
            int i = 2;
            while (data.Length > 1 && data[0] == 0xFF && data[1] == 0xD8 && i + 10 < data.Length && data[i] == 0xFF)
            {
                int marker = data[i + 1], length = (data[i + 2] << 8) | data[i + 3];
                if (marker == 0xDA || marker == 0xD9)
                {
                    break;
                }
                if (marker == 0xE1 && data[i + 4] == 'E' && data[i + 5] == 'x' && data[i + 6] == 'i' && data[i + 7] == 'f')
                {
                    int tiff = i + 10;
                    bool little = data[tiff] == 'I';
                    Func<int, int, int> read = (at, size) =>
                    {
                        int v = 0;
                        for (int k = 0; k < size; k++)
                        {
                            v |= data[at + k] << (8 * (little ? k : size - 1 - k));
                        }
                        return v;
                    };
                    int ifd = tiff + read(tiff + 4, 4), count = read(ifd, 2);
                    for (int e = 0; e < count && ifd + 14 + 12 * e <= data.Length; e++)
                    {
                        int entry = ifd + 2 + 12 * e;
                        if (read(entry, 2) == OrientationId)
                        {
                            return read(entry + 8, 2);
                        }
                    }
                    break;
                }
                i += 2 + length;
            }
            return 1;
        }

        private static ImageFormat KnownFormat(ImageFormat raw)
        {
            ImageFormat[] known = { ImageFormat.Jpeg, ImageFormat.Png, ImageFormat.Gif, ImageFormat.Bmp, ImageFormat.Tiff };
            // An image in any other format is saved as PNG in this stub, whereas ImageProcessor
            // refuses an unsupported stream at Load with an ImageFormatException.
            return known.FirstOrDefault(f => f.Guid == raw.Guid) ?? ImageFormat.Png;
        }
    }
}
