/*
 * Builds a printable FixedDocument from report figures. CreateReport turns the heading, the
 * behaviour totals and each day's positive and negative counts into a flat list of rows. Each row
 * is a text block or a horizontal panel of coloured rectangles. CreateDocument then measures each
 * row and fills pages made by AddPage, starting a new page when the next row would not fit. Bars
 * come from CreateBar, BAR_UNIT wide for each count and coloured through
 * UIntToSolidColourBrushConverter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using BarGraphs.Models;
using PieArc.Models;
using TracktItLights.Wpf.Converters;

namespace TracktItLights.Wpf.DocumentCreation
{
    /// <summary>
    /// Makes the printed report: the class and pupils, the dates, the count of each behaviour (the pie figures)
    /// and each day's counts (the bar figures) drawn as bars in the categories' colours.
    /// </summary>
    public static class ReportGenerator
    {
        /// <summary>
        /// With the 48 margin on every side, the usable area is 793.92 − 96 = 697.92 wide and
        /// 1122.24 − 96 = 1026.24 high.
        /// </summary>
        private const double PAGE_WIDTH = 793.92;
        private const double PAGE_HEIGHT = 1122.24;
        private const double PAGE_MARGIN = 48;
        private const double BAR_UNIT = 8;

        public static FixedDocument CreateReport(string className, string studentName, DateTime dateFrom, DateTime dateTo,
            IEnumerable<PieArcItem> pieItems, IEnumerable<IEnumerable<DuplexBarItem>> barItems)
        {
            var rows = new List<FrameworkElement>();

            rows.Add(new TextBlock() { Text = "Behaviour report", FontSize = 28, FontWeight = FontWeights.Bold });
            rows.Add(new TextBlock() { Text = className, FontSize = 20 });
            // A null or blank pupil name leaves that row out.
            if (!string.IsNullOrWhiteSpace(studentName))
                rows.Add(new TextBlock() { Text = studentName, FontSize = 16, TextWrapping = TextWrapping.Wrap });
            rows.Add(new TextBlock() { Text = $"{dateFrom:d MMMM yyyy} to {dateTo:d MMMM yyyy}", FontSize = 16, Margin = new Thickness(0, 0, 0, 20) });

            rows.Add(new TextBlock() { Text = "Behaviours", FontSize = 18, FontWeight = FontWeights.Bold });
            // A null pie or bar list gives an empty section under its heading rather than an
            // exception.
            foreach (var pieItem in pieItems ?? Enumerable.Empty<PieArcItem>())
            {
                var row = new StackPanel() { Orientation = Orientation.Horizontal };
                // A count of 1 makes an 8-wide, 12-high swatch in the behaviour's colour, used as
                // a key.
                row.Children.Add(CreateBar(pieItem.Colour, 1));
                row.Children.Add(new TextBlock() { Text = $"{pieItem.Title}: {pieItem.Value}", Margin = new Thickness(5, 0, 0, 0) });
                rows.Add(row);
            }

            rows.Add(new TextBlock() { Text = "By day (positive | negative)", FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 20, 0, 0) });
            foreach (var group in barItems ?? Enumerable.Empty<IEnumerable<DuplexBarItem>>())
            {
                // Only groups that are DuplexBarItemGroup carry a title; other groups add their
                // rows with no heading.
                var titledGroup = group as DuplexBarItemGroup;
                if (titledGroup != null)
                    rows.Add(new TextBlock() { Text = titledGroup.Title, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 5, 0, 0) });

                foreach (var barItem in group)
                {
                    var row = new StackPanel() { Orientation = Orientation.Horizontal };
                    // The fixed 30-wide title makes every row's bars start at the same place.
                    row.Children.Add(new TextBlock() { Text = barItem.Title, Width = 30 });
                    AddBars(row, barItem.Positive, barItem.PColours);
                    row.Children.Add(new TextBlock() { Text = " | " });
                    AddBars(row, barItem.Negative, barItem.NColours);
                    // The totals follow the bars; for example, Positive 2, 0, 3 and Negative 1
                    // give " 5 | 1".
                    row.Children.Add(new TextBlock() { Text = $" {barItem.Positive.Sum()} | {barItem.Negative.Sum()}" });
                    rows.Add(row);
                }
            }

            return CreateDocument(rows);
        }

        /// <summary>
        /// Puts the rows on as many A4 pages as they fill.
        /// </summary>
        private static FixedDocument CreateDocument(IEnumerable<FrameworkElement> rows)
        {
            var doc = new FixedDocument();
            StackPanel content = null;
            var height = 0.0;

            foreach (var row in rows)
            {
                // DesiredSize is set only after Measure; the unbounded height lets the row report
                // its full natural height at content width.
                row.Measure(new Size(PAGE_WIDTH - 2 * PAGE_MARGIN, double.PositiveInfinity));
                // With 1000 already used, a 40-high row makes 1040, which is over 1026.24, so it
                // starts a new page. A row taller than a whole page still goes alone on a fresh
                // page.
                if (content == null || height + row.DesiredSize.Height > PAGE_HEIGHT - 2 * PAGE_MARGIN)
                {
                    content = AddPage(doc);
                    height = 0;
                }

                content.Children.Add(row);
                height += row.DesiredSize.Height;
            }

            return doc;
        }

        private static StackPanel AddPage(FixedDocument doc)
        {
            var page = new PageContent();
            var fixedPage = new FixedPage()
            {
                Width = PAGE_WIDTH,
                Height = PAGE_HEIGHT
            };
            var content = new StackPanel()
            {
                Width = PAGE_WIDTH - 2 * PAGE_MARGIN,
                Margin = new Thickness(PAGE_MARGIN)
            };

            fixedPage.Children.Add(content);
            ((IAddChild)page).AddChild(fixedPage);
            doc.Pages.Add(page);

            return content;
        }

        /// <summary>
        /// One bar for each count, as long as the count, in its category's colour.
        /// </summary>
        private static void AddBars(Panel row, IEnumerable<int> counts, IEnumerable<uint> colours)
        {
            var colourArray = colours.ToArray();
            var index = 0;
            foreach (var count in counts)
            {
                // Counts and colours are paired by position. Zero or negative counts draw nothing
                // but still use up their colour, and counts past the last colour are dropped.
                // Counts 2, 0, 1 with colours A, B, C give a 16-wide A bar and an 8-wide C bar.
                if (count > 0 && index < colourArray.Length)
                    row.Children.Add(CreateBar(colourArray[index], count));
                index++;
            }
        }

        private static Rectangle CreateBar(uint colour, int count)
        {
            return new Rectangle()
            {
                Width = count * BAR_UNIT,
                Height = 12,
                Fill = (Brush)new UIntToSolidColourBrushConverter().Convert(colour, typeof(Brush), null, null)
            };
        }
    }
}
