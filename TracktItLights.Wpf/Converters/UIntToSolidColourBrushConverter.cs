/*
 * Splits a 32-bit colour into four bytes, from alpha in the top byte down to blue in the lowest,
 * so 0x80FF0000 gives alpha 128, red 255, green 0 and blue 0.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace TracktItLights.Wpf.Converters
{
    /// <summary>
    /// Converts a colour held as a uint (0xAARRGGBB) into a SolidColorBrush.
    /// </summary>
    public class UIntToSolidColourBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, or any boxed type other than uint (even an int), gives a transparent brush.
            if (!(value is uint)) return new SolidColorBrush(Colors.Transparent);

            var colour = (uint)value;
            return new SolidColorBrush(Color.FromArgb((byte)(colour >> 24), (byte)(colour >> 16), (byte)(colour >> 8), (byte)colour));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
