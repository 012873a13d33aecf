// Stand-in for the Windows Phone SDK's Silverlight types that the non-XAML sources name
// (System.Windows, System.Windows.Media, System.Windows.Controls): plain objects, nothing is drawn.
using System;
using System.IO;

namespace System.Windows
{
    public enum MessageBoxButton { OK, OKCancel }

    public static class MessageBox
    {
        /// <summary>
        /// Only writes one line to standard output and returns nothing, where Silverlight shows a
        /// modal box and returns a MessageBoxResult.
        /// </summary>
        public static void Show(string text, string caption, MessageBoxButton button)
        {
            Console.WriteLine("MessageBox: " + caption + ": " + text);
        }
    }

    public class UIElement
    {
        public System.Windows.Media.Transform RenderTransform { get; set; }
    }
}

namespace System.Windows.Media
{
    public class Transform { }

    public class Brush { }

    public class ImageSource { }

    public class ImageBrush : Brush
    {
        public ImageSource ImageSource { get; set; }
    }

    public class ImageSourceConverter
    {
        public object ConvertFromString(string text)
        {
            return new System.Windows.Media.Imaging.BitmapImage(new Uri(text, UriKind.RelativeOrAbsolute));
        }
    }

    public struct Color
    {
        public byte A, R, G, B;

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        public override string ToString()
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public static class Colors
    {
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color Blue { get { return Color.FromArgb(255, 0, 0, 255); } }
        public static Color Brown { get { return Color.FromArgb(255, 165, 42, 42); } }
        public static Color Cyan { get { return Color.FromArgb(255, 0, 255, 255); } }
        public static Color DarkGray { get { return Color.FromArgb(255, 169, 169, 169); } }
        public static Color Gray { get { return Color.FromArgb(255, 128, 128, 128); } }
        public static Color Green { get { return Color.FromArgb(255, 0, 128, 0); } }
        public static Color LightGray { get { return Color.FromArgb(255, 211, 211, 211); } }
        public static Color Magenta { get { return Color.FromArgb(255, 255, 0, 255); } }
        public static Color Orange { get { return Color.FromArgb(255, 255, 165, 0); } }
        public static Color Purple { get { return Color.FromArgb(255, 128, 0, 128); } }
        public static Color Red { get { return Color.FromArgb(255, 255, 0, 0); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
        public static Color Yellow { get { return Color.FromArgb(255, 255, 255, 0); } }
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapSource : ImageSource { }

    public class BitmapImage : BitmapSource
    {
        public BitmapImage() { }

        public BitmapImage(Uri uriSource) { UriSource = uriSource; }

        public Uri UriSource { get; set; }

        /// <summary>Reads the stream to its end, as the phone's decoder may.</summary>
        public void SetSource(Stream streamSource)
        {
            // Nothing is decoded here: the bytes go to Stream.Null, so the image gets no pixels or
            // size, unlike Silverlight.
            streamSource.CopyTo(Stream.Null);
        }
    }

    public class WriteableBitmap : BitmapSource
    {
        /// <summary>
        /// Both sizes are ignored and Render draws nothing, where Silverlight's WriteableBitmap
        /// holds that many pixels and Render draws the element into them.
        /// </summary>
        public WriteableBitmap(int pixelWidth, int pixelHeight) { }

        public void Render(UIElement element, Transform transform) { }
    }
}

namespace System.Windows.Controls
{
    public class Image : UIElement
    {
        public System.Windows.Media.ImageSource Source { get; set; }
    }

    public class InkPresenter : UIElement { }

    public class MediaElement : UIElement
    {
        public Uri Source { get; set; }
    }
}

// Namespaces that the sources name in a using line and take nothing from.
namespace System.Windows.Ink { class Unused { } }
namespace System.Windows.Media.Animation { class Unused { } }
namespace System.Windows.Threading { class Unused { } }
