/*
 * Provides the shared look for the windows: four fixed brushes, window defaults, and factories for
 * wrapped text, plain buttons and the brand label. Callers get new controls on every call, but the
 * brushes are frozen single instances shared by all.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EllaRel.Windows
{
    internal static class Ui
    {
        public static readonly SolidColorBrush Blue = Brush("#1F64B5");
        public static readonly SolidColorBrush Muted = Brush("#67768A");
        public static readonly SolidColorBrush Line = Brush("#DCE3EC");
        public static readonly SolidColorBrush Ink = Brush("#14243E");

        public static SolidColorBrush Brush(string hex)
        {
            // `ColorConverter` throws if the string is not a valid color. The static brushes above
            // are built this way when the class is first used.
            SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // Freezing makes the brush read-only, so one instance can be shared by every control
            // and used from any thread.
            brush.Freeze();
            return brush;
        }

        public static void Apply(Window window)
        {
            window.FontFamily = new FontFamily("Segoe UI");
            window.UseLayoutRounding = true;
            // Setting the flow direction on the window makes its children inherit it, unless a
            // child sets its own.
            window.FlowDirection = L.Flow;
        }

        public static TextBlock Text(string text, double size)
        {
            // Text wraps, so long messages grow the window's height instead of being cut off.
            return new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };
        }

        public static Button Button(string text)
        {
            return new Button
            {
                Content = text,
                Padding = new Thickness(14, 7, 14, 7),
                Margin = new Thickness(0, 4, 0, 4),
                Background = Brushes.White,
                Foreground = Ink,
                BorderBrush = Line,
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// The `Viewbox` scales the bold word "Connect" to fit `width`, keeping its proportions.
        /// The word stays left-to-right whatever the window's flow direction.
        /// </summary>
        public static FrameworkElement Brand(int width)
        {
            return new Viewbox
            {
                Width = width,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock { Text = "Connect", FontWeight = FontWeights.Bold, Foreground = Blue, FlowDirection = FlowDirection.LeftToRight }
            };
        }
    }
}
