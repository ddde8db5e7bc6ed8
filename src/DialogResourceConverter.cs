/*
 * Groups WPF helpers for the dialog: two one-way value converters, a BAML loader and resource
 * utilities. The bitmap converter copies a GDI+ Bitmap's locked 32-bit pixels into a WPF
 * BitmapSource. ResourceUtils writes image and icon resources from a ResourceManager to files and
 * reads localized strings. It also loads styles by parsing the compiled Theme.xaml through
 * BamlReader, which calls XamlReader's non-public LoadBaml by reflection. After an icon is saved
 * once for a resource id, later calls return its path without writing, using a static list shared
 * by all calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GaldaBex
{
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public bool IsInverse { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a bool that differs from IsInverse gives Visible: true when IsInverse is false,
            // false when it is set. Null and non-bool values give Collapsed.
            return (value is bool) && (((bool)value) != IsInverse) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class BitmapToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any value that is not a Bitmap, null included, throws rather than returning a
            // fallback.
            Bitmap bmp = value as Bitmap;
            if (bmp == null)
                throw new ArgumentNullException("value");

            // The whole bitmap is locked as Format32bppArgb. That layout stores each pixel's bytes
            // in B, G, R, A order in memory, which is why Bgra32 is used on the WPF side.
            var imageRect = new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height);

            // Load the raw bytes: A BitmapData object contains
            // the attributes of a bitmap: width, height, stride, pixel format, etc.
            var source = bmp.LockBits(imageRect, ImageLockMode.ReadWrite,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            try
            {
                // The buffer size assumes 4 bytes per pixel; for example, a 10x20 bitmap gives
                // 10*20*4 = 800 bytes.
                var length = imageRect.Width * imageRect.Height * 4;
                return BitmapSource.Create(bmp.Width, bmp.Height, bmp.HorizontalResolution, bmp.VerticalResolution,
                    PixelFormats.Bgra32, null, source.Scan0, length, source.Stride);
            }
            finally
            {
                // Unlocking in finally releases the bits whether or not Create succeeds.
                bmp.UnlockBits(source);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    internal static class BamlReader
    {
        #region Public Methods

        public static object Load(Stream stream)
        {
            ParserContext context = new ParserContext();
            // Looks up the non-public static LoadBaml on XamlReader and invokes it with the
            // stream, a fresh ParserContext, null and false. The root object it returns is passed
            // back.
            return typeof(XamlReader).GetMethod("LoadBaml", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { stream, context, null, false });
        }

        #endregion
    }

    internal class ResourceUtils
    {
        /// <summary>
        /// Returns a path in destFolder, named after resourceId, for an Image or Icon resource; any
        /// other resource type yields null after a debug assertion.
        /// </summary>
        public static string ExtractImageFromResource(ResourceManager res, string resourceId,string destFolder)
        {
            var resObj = res.GetObject(resourceId);

            Image img = resObj as Image;
            if(img != null )
            {
                // Get img Ext
                string ext = ImageFormatToExt(img.RawFormat).ToLowerInvariant();
                // Images are saved again on every call. For example, id Banner with a PNG raw
                // format gives destFolder\Banner.png.
                string filePath = Path.Combine(destFolder, resourceId + "." + ext);
                img.Save(filePath);
                return filePath;
            }

            Icon ico = resObj as Icon;
            if(ico != null )
            {
                // Try to save the image for images only once for performance.
                string filePath = Path.Combine(destFolder, resourceId + ".ico");
                // Writing is skipped when an earlier call already saved this id.
                if (_savedIconList.Exists(x => x == resourceId))
                    return filePath;

                try
                {
                    // FileShare.ReadWrite lets other handles read or write the file while it is
                    // open here.
                    using(var saveStream = new FileStream(filePath,FileMode.OpenOrCreate,FileAccess.Write,FileShare.ReadWrite))
                    {
                        ico.Save(saveStream);
                        // Recorded after the save, so a failed save is tried again on later calls.
                        _savedIconList.Add(resourceId);
                    }
                }
                catch (IOException)
                {
                    // A failed write still returns the path when a file is already there, so an
                    // existing copy is reused; the result is null only when no file exists.
                    if (File.Exists(filePath))
                       return filePath;
                    return null;
                }
                return filePath;
            }
            // Resource should only be an image?
            System.Diagnostics.Debug.Assert(false);
            return null;
        }

        /// <summary>
        /// Maps a format to its name by scanning ImageFormat's public static properties for one
        /// equal to it and calling ToString on that instance; for example, ImageFormat.Png gives
        /// Png, which the caller lowercases to png.
        /// </summary>
        static string ImageFormatToExt(ImageFormat imageFormat)
        {
            return typeof(ImageFormat)
                .GetProperties(BindingFlags.Static | BindingFlags.Public)
                .Select(p => p.GetValue(null, null))
                .Where(f => f.Equals(imageFormat))
                .FirstOrDefault().ToString();
        }

        public static string GetResourceString(string resName,ResourceManager res = null)
        {
            // Without a manager, a new one over GaldaBex.Resources.Resources in this assembly is
            // built on each call. GetString uses the current UI culture.
            if (res == null)
                res = new ResourceManager("GaldaBex.Resources.Resources", Assembly.GetExecutingAssembly());
            return res.GetString(resName);
        }

        /// <summary>
        /// This list is static, so the record of saved ids lasts for the process and is shared by
        /// all callers.
        /// </summary>
        static List<string> _savedIconList = new List<string>();
        public static Style GetResourceStyle(string resName)
        {
            // Theme.xaml is parsed again on every call, giving a new dictionary that is not tied
            // to the application's resources.
            var theme = (ResourceDictionary)BamlReader.Load(System.Windows.Application
                .GetResourceStream(
                    new Uri("../Theme.xaml", UriKind.Relative)).Stream);

            //	FindResource(resName) wouldn't work as we are on a different thread.
            try
            {
                // A missing key makes the indexer return null, which casts to null, so only a
                // non-Style value reaches the catch.
                return (Style)theme[resName];
            }
            catch (InvalidCastException)
            {
                return null;
            }

        }
    }
}
