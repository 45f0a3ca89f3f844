using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dorlerio.App
{
    // The looks are vector fills. The one picture, the wave, is embedded in
    // this assembly (Dorlerio.App.Backgrounds.wave.jpg) so the stage works without
    // any file beside the programme; a person may also import a picture of
    // their own.
    internal static class StageBackgrounds
    {
        /// <summary>
        /// Fields in order: value saved, label shown, top colour, bottom colour, and whether the
        /// waves are drawn.
        /// </summary>
        public static readonly Tuple<string, string, Color, Color, bool>[] Looks = {
            Tuple.Create("ocean", "바다", Color.FromRgb(30, 127, 216), Color.FromRgb(63, 208, 216), true),
            Tuple.Create("sky", "하늘", Color.FromRgb(127, 191, 245), Color.FromRgb(230, 244, 255), true),
            Tuple.Create("forest", "숲", Color.FromRgb(46, 139, 87), Color.FromRgb(198, 216, 60), true),
            Tuple.Create("berry", "베리", Color.FromRgb(126, 63, 184), Color.FromRgb(240, 98, 146), true),
            Tuple.Create("peach", "복숭아", Color.FromRgb(255, 142, 110), Color.FromRgb(255, 227, 184), true),
            Tuple.Create("night", "밤하늘", Color.FromRgb(20, 31, 74), Color.FromRgb(75, 60, 140), true),
            Tuple.Create("plain", "밝은 회색", Color.FromRgb(244, 246, 249), Color.FromRgb(244, 246, 249), false),
        };

        // The brush for a named look, or null when the value names none.
        public static Brush Brush(string value)
        {
            foreach (var look in Looks)
                if (look.Item1 == value)
                    return Draw(look.Item3, look.Item4, look.Item5);
            return null;
        }

        // Every look but "plain" is the gradient with three waves crossing it.
        // Drawn once and frozen.
        private static Brush Draw(Color top, Color bottom, bool waves)
        {
            // The gradient runs from (0.3, 0) to (0.7, 1), a slight diagonal from top to bottom.
            var field = new LinearGradientBrush(top, bottom, new Point(0.3, 0), new Point(0.7, 1));
            field.Freeze();
            // "plain" has both colours equal, so it is returned as the flat gradient with no
            // waves.
            if (!waves)
                return field;

            // The 1600 by 900 canvas is a 16:9 drawing; the band paths below use the same
            // coordinates.
            var group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(field, null,
                new RectangleGeometry(new Rect(0, 0, 1600, 900))));
            // Three translucent white bands, each filled between a curve and
            // an edge of the canvas.
            string[] bands = {
                "M0,560 C380,470 760,520 1050,640 C1300,740 1450,700 1600,610 L1600,900 L0,900 Z",
                "M0,700 C420,600 820,690 1120,780 C1330,840 1480,800 1600,740 L1600,900 L0,900 Z",
                "M0,260 C420,200 900,330 1200,250 C1380,200 1500,150 1600,130 L1600,0 L0,0 Z" };
            // Alpha values for the three bands in order, 30, 42 and 20 out of 255, so each stays
            // faint over the gradient.
            byte[] shades = { 30, 42, 20 };
            for (int n = 0; n < bands.Length; n++)
            {
                var shade = new SolidColorBrush(Color.FromArgb(shades[n], 255, 255, 255));
                shade.Freeze();
                group.Children.Add(new GeometryDrawing(shade, null, Geometry.Parse(bands[n])));
            }
            // UniformToFill fills the area and crops whatever sticks out.
            var brush = new DrawingBrush(group) { Stretch = Stretch.UniformToFill };
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Ordinal so that only the exact lowercase prefix "file:" marks an imported picture.
        /// </summary>
        public static bool IsOwn(string value) { return value != null && value.StartsWith("file:", StringComparison.Ordinal); }

        public static BitmapImage Picture(string value)
        {
            // Null is treated as empty, which names no look and so falls through to the wave.
            if (value == null) value = "";
            if (IsOwn(value))
            {
                // Five characters strips "file:", leaving the name stored under the backgrounds
                // folder.
                string path = Path.Combine(Folder, value.Substring(5));
                try
                {
                    if (File.Exists(path))
                    {
                        var picture = new BitmapImage();
                        picture.BeginInit();
                        // OnLoad reads the whole file at EndInit, so the file is not kept open
                        // after this.
                        picture.CacheOption = BitmapCacheOption.OnLoad;
                        picture.UriSource = new Uri(path);
                        // Caps the width so a large photo is not held in memory at full size.
                        picture.DecodePixelWidth = 1920;
                        picture.EndInit();
                        // Frozen so the picture can be used from any thread.
                        picture.Freeze();
                        return picture;
                    }
                }
                catch (Exception ex) { App.Log("background: " + ex.GetBaseException().Message); }
                // A missing or unreadable imported file falls back to the wave rather than to
                // nothing.
                return Wave();
            }
            // Null here means the value is a vector look and the caller draws the brush instead.
            if (Brush(value) != null) return null;
            return Wave();
        }

        // Decoded once and kept.
        private static BitmapImage wave;

        public static BitmapImage Wave()
        {
            // Not locked; two first calls at once may each decode the picture, and either result
            // is kept.
            if (wave != null) return wave;
            using (var stream = typeof(StageBackgrounds).Assembly.GetManifestResourceStream("Dorlerio.App.Backgrounds.wave.jpg"))
            {
                // With no embedded resource the result is null and is not cached, so each call
                // tries again.
                if (stream == null) return null;
                var picture = new BitmapImage();
                picture.BeginInit();
                // OnLoad is needed because the stream is disposed when the using block ends.
                picture.CacheOption = BitmapCacheOption.OnLoad;
                picture.StreamSource = stream;
                picture.EndInit();
                picture.Freeze();
                wave = picture;
            }
            return wave;
        }

        private static string Folder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "backgrounds"); }
        }

        // Returns the value to save: "file:<name>".
        public static string Import(string source)
        {
            Directory.CreateDirectory(Folder);
            // Named by the second, so two imports within the same second get the same name and the
            // copy overwrites the first.
            string name = DateTime.Now.ToString("yyyyMMdd-HHmmss") + Path.GetExtension(source).ToLowerInvariant();
            File.Copy(source, Path.Combine(Folder, name), true);
            return "file:" + name;
        }
    }
}
