/*
 * Builds a one-page printable star certificate as a WPF FixedDocument. SetTextBlockStyle must be
 * called first, because CreateStarCertificate returns null until a text style has been stored. The
 * page holds a background image chosen by the day or week flag, with class, pupil and date text
 * laid over it at fixed offsets.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media.Imaging;

namespace TracktItLights.Wpf.DocumentCreation
{
    public static class CertificateGenerator
    {
        /// <summary>
        /// Static, so one style is shared by every certificate created afterwards.
        /// </summary>
        private static Style _textBlockStyle;

        public static void SetTextBlockStyle(Style style)
        {
            _textBlockStyle = style;
        }

        public static FixedDocument CreateStarCertificate(bool isDayCert, string pupilName, string className, string date)
        {
            if (_textBlockStyle == null) return null;

            var doc = new FixedDocument();
            var page = new PageContent();
            // Sizes are in 1/96-inch units, giving 11.69 by 8.27 inches, which is A4 landscape.
            var fixedPage = new FixedPage()
            {
                Width = 1122.24,
                Height = 793.92
            };

            var filename = isDayCert ? "StarDay.jpg" : "StarWeek.jpg";
            // The width and height reductions of 10 plus a margin of 5 on each side make the image
            // fill the page exactly, for example 1112.24 + 5 + 5 = 1122.24 wide.
            var image = new Image()
            {
                Width = fixedPage.Width - 10,
                Height = fixedPage.Height - 10,
                Margin = new Thickness(5),
                Source = new BitmapImage(new Uri($@"pack://application:,,,/TracktItLights.Wpf;component/Resources/{filename}")),
            };

            var classNameText = new TextBlock();
            var pupilNameText = new TextBlock();
            var dateText = new TextBlock();

            classNameText.Style = _textBlockStyle;
            pupilNameText.Style = _textBlockStyle;
            dateText.Style = _textBlockStyle;

            classNameText.Text = className;
            pupilNameText.Text = pupilName;
            dateText.Text = date;

            // The top-left margins place each text block as an offset from the page corner, for
            // example the pupil name 200 units right and 340 down.
            pupilNameText.Margin = new Thickness(200, 340, 0, 0);
            dateText.Margin = new Thickness(275, 500, 0, 0);
            classNameText.Margin = new Thickness(275, 590, 0, 0);

            // The image is added first because later children draw on top of earlier ones, which
            // keeps the text visible.
            fixedPage.Children.Add(image);
            fixedPage.Children.Add(classNameText);
            fixedPage.Children.Add(pupilNameText);
            fixedPage.Children.Add(dateText);

            ((IAddChild)page).AddChild(fixedPage);
            doc.Pages.Add(page);

            return doc;
        }
    }
}
