/*
 * A XAML markup extension that turns an application-relative image path and a size into one frame
 * of a multi-frame image, such as an icon: it picks the frame whose width equals Size, and
 * otherwise the narrowest frame.
 */
using System;
using System.Linq;
using System.Windows.Markup;
using System.Windows.Media.Imaging;

namespace PellaRen.Common.Extensions
{
    public class IconExtension : MarkupExtension
    {
        private string source;

        public string Source
        {
            get
            {
                return source;
            }
            set
            {
                // Callers pass a path starting with '/'. The getter returns the full pack URI, not
                // the value that was set.
                source = "pack://application:,,," + value;
            }
        }
        public int Size
        {
            get;
            set;
        }

        public IconExtension(string source, int size)
        {
            Source = source;
            Size = size;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var decoder = BitmapDecoder.Create(new Uri(Source), BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
            // If several frames share this width (e.g. different colour depths), the first one is
            // used.
            var bitmapFrame = decoder.Frames.FirstOrDefault(f => f.Width == Size);

            if (bitmapFrame == null)
            {
                // With no exact match the narrowest frame is used. First throws if the image has
                // no frames.
                bitmapFrame = decoder.Frames.OrderBy(f => f.Width).First();
            }
            return bitmapFrame;
        }
    }
}
