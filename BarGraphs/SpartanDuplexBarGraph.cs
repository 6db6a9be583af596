/*
 * Draws a two-sided stacked bar chart in WPF: the positive stacks of each bar grow upward from a
 * centre line and the negative stacks grow downward, and bars are grouped side by side. Data
 * arrives as groups of DuplexBarItem through ItemsSource. Each time the items, the control's size,
 * the template or the content host's load state changes, SetupBars empties every template panel
 * and rebuilds it. SetupBars works out a shared value-to-pixel scale and calls CreateMarkers to
 * draw axis labels and grid lines at quarter steps of the largest stack. It then adds one column
 * of coloured rectangles per item.
 */
using BarGraphs.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BarGraphs
{
    [TemplatePart(Name = "PART_VerticalLabels", Type = typeof(StackPanel))]
    [TemplatePart(Name = "PART_HorizontalStack", Type = typeof(StackPanel))]
    [TemplatePart(Name = "PART_ContentHost", Type = typeof(Grid))]
    [TemplatePart(Name = "PART_TitleStack", Type = typeof(StackPanel))]
    [TemplatePart(Name = "PART_BackgroundMarkers", Type = typeof(Canvas))]
    public class SpartanDuplexBarGraph : Control
    {
        /// <summary>
        /// Template parts looked up in OnApplyTemplate; they stay null until a template has been
        /// applied, which is why SetupBars checks for that first.
        /// </summary>
        private StackPanel _verticalLabels;

        private StackPanel _horizontalStack;
        private StackPanel _titleStack;
        private Canvas _backgroundMarkers;
        private Grid _contentHost;

        /// <summary>
        /// Changing this property triggers a full rebuild through OnItemsChanged; each inner
        /// sequence is one group of bars that sit next to each other.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable<IEnumerable<DuplexBarItem>>), typeof(SpartanDuplexBarGraph), new PropertyMetadata(null, OnItemsChanged));

        public static readonly DependencyProperty VerticalLabelsBackgroundProperty =
            DependencyProperty.Register("VerticalLabelsBackground", typeof(Brush), typeof(SpartanDuplexBarGraph), new PropertyMetadata(new SolidColorBrush(Colors.White)));
        public static readonly DependencyProperty PositiveLabelBorderStyleProperty =
            DependencyProperty.Register("PositiveLabelBorderStyle", typeof(Style), typeof(SpartanDuplexBarGraph));
        public static readonly DependencyProperty NegativeLabelBorderStyleProperty =
            DependencyProperty.Register("NegativeLabelBorderStyle", typeof(Style), typeof(SpartanDuplexBarGraph));
        public static readonly DependencyProperty PositiveLabelTextBlockStyleProperty =
            DependencyProperty.Register("PositiveLabelTextBlockStyle", typeof(Style), typeof(SpartanDuplexBarGraph));
        public static readonly DependencyProperty NegativeLabelTextBlockStyleProperty =
            DependencyProperty.Register("NegativeLabelTextBlockStyle", typeof(Style), typeof(SpartanDuplexBarGraph));
        public static readonly DependencyProperty BarBorderStyleProperty =
            DependencyProperty.Register("BarBorderStyle", typeof(Style), typeof(SpartanDuplexBarGraph));
        public static readonly DependencyProperty PositiveStackStyleProperty =
            DependencyProperty.Register("PositiveStackStyle", typeof(Style), typeof(SpartanDuplexBarGraph));
        public static readonly DependencyProperty NegativeStackStyleProperty =
            DependencyProperty.Register("NegativeStackStyle", typeof(Style), typeof(SpartanDuplexBarGraph));
        public static readonly DependencyProperty HorizontalStackStyleProperty =
            DependencyProperty.Register("HorizontalStackStyle", typeof(Style), typeof(SpartanDuplexBarGraph));
        public static readonly DependencyProperty BarTitleTextBlockStyleProperty =
            DependencyProperty.Register("BarTitleTextBlockStyle", typeof(Style), typeof(SpartanDuplexBarGraph));

        public IEnumerable<IEnumerable<DuplexBarItem>> ItemsSource
        {
            get { return (IEnumerable<IEnumerable<DuplexBarItem>>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public Brush VerticalLabelsBackground
        {
            get { return (Brush)GetValue(VerticalLabelsBackgroundProperty); }
            set { SetValue(VerticalLabelsBackgroundProperty, value); }
        }
        public Style PositiveLabelBorderStyle
        {
            get { return (Style)GetValue(PositiveLabelBorderStyleProperty); }
            set { SetValue(PositiveLabelBorderStyleProperty, value); }
        }
        public Style NegativeLabelBorderStyle
        {
            get { return (Style)GetValue(NegativeLabelBorderStyleProperty); }
            set { SetValue(NegativeLabelBorderStyleProperty, value); }
        }
        public Style PositiveLabelTextBlockStyle
        {
            get { return (Style)GetValue(PositiveLabelTextBlockStyleProperty); }
            set { SetValue(PositiveLabelTextBlockStyleProperty, value); }
        }
        public Style NegativeLabelTextBlockStyle
        {
            get { return (Style)GetValue(NegativeLabelTextBlockStyleProperty); }
            set { SetValue(NegativeLabelTextBlockStyleProperty, value); }
        }
        public Style BarBorderStyle
        {
            get { return (Style)GetValue(BarBorderStyleProperty); }
            set { SetValue(BarBorderStyleProperty, value); }
        }

        public Style PositiveStackStyle
        {
            get { return (Style)GetValue(PositiveStackStyleProperty); }
            set { SetValue(PositiveStackStyleProperty, value); }
        }
        public Style NegativeStackStyle
        {
            get { return (Style)GetValue(NegativeStackStyleProperty); }
            set { SetValue(NegativeStackStyleProperty, value); }
        }

        public Style HorizontalStackStyle
        {
            get { return (Style)GetValue(HorizontalStackStyleProperty); }
            set { SetValue(HorizontalStackStyleProperty, value); }
        }
        public Style BarTitleTextBlockStyle
        {
            get { return (Style)GetValue(BarTitleTextBlockStyleProperty); }
            set { SetValue(BarTitleTextBlockStyleProperty, value); }
        }

        /// <summary>
        /// Makes the control look up its default template by its own type, so the PART_ names above
        /// must exist in that style.
        /// </summary>
        static SpartanDuplexBarGraph()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SpartanDuplexBarGraph), new FrameworkPropertyMetadata(typeof(SpartanDuplexBarGraph)));
        }

        public SpartanDuplexBarGraph()
        {
            // Bar sizes come from the actual size of the content host, so any resize has to redraw
            // every bar.
            SizeChanged += SpartanDuplexBarGraph_SizeChanged;
        }

        private static void OnItemsChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var graph = o as SpartanDuplexBarGraph;
            if (graph == null)
                return;

            graph.SetupBars();
        }

        private void SpartanDuplexBarGraph_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SetupBars();
        }

        /// <summary>
        /// Rebuilds the whole chart from scratch, and can be called any number of times because it
        /// clears all generated children first. It does nothing until the template parts exist.
        /// </summary>
        private void SetupBars()
        {
            if (_contentHost == null)
                return;

            // Clearing comes before the data checks, so setting ItemsSource to null or to an empty
            // set leaves an empty chart instead of stale bars.
            _horizontalStack.Children.Clear();
            _titleStack.Children.Clear();
            _verticalLabels.Children.Clear();
            _backgroundMarkers.Children.Clear();

            if (ItemsSource == null)
                return;

            if (ItemsSource.Count() == 0)
                return;

            // 40 pixels of the host height are held back, and the rest is split evenly between the
            // positive half and the negative half. Example: ActualHeight 440 gives height 400 and
            // borderHeight 200.
            var height = _contentHost.ActualHeight - 40;

            var borderHeight = height / 2;


            // Counts every bar across all groups, so the available width is shared evenly between
            // individual bars, not between groups.
            var totalBarWidth = 0;
            foreach (var ItemsSourceItem in ItemsSource)
                totalBarWidth += ItemsSourceItem.Count();

            // A tenth of each slot becomes the left margin and the rest is bar width, with a cap
            // of 40 pixels wide and 4 pixels of margin. Example: width 600 with 24 bars gives a 25
            // slot, margin 2.5 and bar 22.5. With 12 bars it gives a 50 slot and a 45 bar, which
            // is capped to 40 with a margin of 4.
            double barWidth = _contentHost.ActualWidth / totalBarWidth;
            double margin = barWidth / 10;

            barWidth = barWidth - margin;

            if (barWidth > 40)
            {
                barWidth = 40;
                margin = 4;
            }

            // Returns only after the panels have been cleared, so a host too small to draw in is
            // left empty.
            if (height <= 0)
                return;


            // Finds the tallest positive stack and the tallest negative stack over all groups.
            // DefaultIfEmpty makes an empty group count as 0 instead of throwing from Max.
            var maxVal = 0;
            var maxNVal = 0;
            foreach (var item in ItemsSource)
            {
                var MaxPos = item.Select(p => p.Positive.Sum()).DefaultIfEmpty().Max();
                var MaxNeg = item.Select(p => p.Negative.Sum()).DefaultIfEmpty().Max();

                if (MaxPos > maxVal)
                    maxVal = MaxPos;

                if (MaxNeg > maxNVal)
                    maxNVal = MaxNeg;
            }

            // Both halves use the larger of the two maxima, so one pixel stands for the same value
            // above and below the centre line.
            var maxValue = maxVal >= maxNVal ? maxVal : maxNVal;

            CreateMarkers(maxValue, borderHeight);

            

            // Pixels per unit of value. Example: borderHeight 200 and maxValue 50 give 4, so a
            // segment of 10 is drawn 40 pixels tall. A zero maximum gives 0, so every bar
            // collapses and there is no divide by zero.
            var uDivisor = maxValue == 0 ? 0 : borderHeight / maxValue;

            foreach (var mainItem in ItemsSource)
            {
                var mainStack = new StackPanel();
                var mainTitleStack = new StackPanel();
                mainStack.Orientation = Orientation.Horizontal;
                mainTitleStack.Orientation = Orientation.Horizontal;

                // Each bar takes its width plus its left margin, so the group's panel is exactly
                // wide enough for its bars.
                mainStack.Width = (margin + barWidth) * mainItem.Count();

                foreach (var childItem in mainItem)
                {
                    var stack = new StackPanel();
                    var PBorder = new Border();
                    var NBorder = new Border();

                    // The count here is of groups, not bars. Title text is added only when there
                    // are at most six groups; otherwise the title row for each group stays empty
                    // but is still added, so the columns stay lined up.
                    if (ItemsSource.Count() <= 6)
                    {
                        var titleBorder = new Border();
                        titleBorder.Width = barWidth;
                        titleBorder.Margin = new Thickness(margin, 0, 0, 0);
                        var textBlock = new TextBlock();
                        textBlock.Style = BarTitleTextBlockStyle;
                        textBlock.Text = childItem.Title;
                        titleBorder.Child = textBlock;

                        mainTitleStack.Children.Add(titleBorder);
                    }

                    // Both halves of every column are the full half-height, so the seam between
                    // them sits at the same height in every column and lines up with the marker
                    // grid.
                    PBorder.Height = borderHeight;
                    NBorder.Height = borderHeight;

                    stack.Children.Add(PBorder);
                    stack.Children.Add(NBorder);

                    var mainPanel = new StackPanel();
                    var mainNPanel = new StackPanel();

                    mainPanel.Style = PositiveStackStyle;
                    mainNPanel.Style = NegativeStackStyle;

                    // Positive segments sit against the bottom of the upper half and negative
                    // segments hang from the top of the lower half, which makes both grow away
                    // from the shared centre line.
                    mainPanel.VerticalAlignment = VerticalAlignment.Bottom;
                    mainNPanel.VerticalAlignment = VerticalAlignment.Top;

                    PBorder.Child = mainPanel;
                    NBorder.Child = mainNPanel;

                    // Each value in the Positive and Negative lists takes its colour from the
                    // entry at the same position in PColours or NColours.
                    int PIndex = 0;
                    int NIndex = 0;

                    var Pcolours = childItem.PColours.ToArray();
                    var NColours = childItem.NColours.ToArray();

                    // An item with no values still gets one transparent rectangle one value-unit
                    // tall, so its column keeps its width and place in the group.
                    if (childItem.Positive.Any() == false && childItem.Negative.Any() == false)
                    {
                        var BarVertical = new Rectangle();
                        BarVertical.Height = 1 * uDivisor;
                        BarVertical.Fill = new SolidColorBrush(Colors.Transparent);
                        BarVertical.SnapsToDevicePixels = true;
                        BarVertical.Style = BarBorderStyle;
                        BarVertical.Width = barWidth;
                        BarVertical.Margin = new Thickness(margin, 0, 0, 0);
                        mainPanel.Children.Add(BarVertical);
                        mainStack.Children.Add(stack);
                    }
                    else
                    {
                        foreach (var h in childItem.Positive)
                        {
                            var BarVertical = new Rectangle();
                            var colour = Pcolours[PIndex];

                            // A zero positive value is drawn as a transparent spacer one
                            // value-unit tall instead of a rectangle of height zero.
                            if (h == 0)
                            {
                                BarVertical.Height = 1 * uDivisor;
                                BarVertical.Fill = new SolidColorBrush(Colors.Transparent);
                            }
                            else
                            {
                                BarVertical.Height = h * uDivisor;
                                BarVertical.Fill = new SolidColorBrush(UIntToColour(colour));
                            }

                            BarVertical.SnapsToDevicePixels = true;
                            BarVertical.Style = BarBorderStyle;
                            BarVertical.Width = barWidth;
                            BarVertical.Margin = new Thickness(margin, 0, 0, 0);
                            mainPanel.Children.Add(BarVertical);

                            Interlocked.Increment(ref PIndex);
                        }

                        // Negative values have no zero case, so a zero here gives a rectangle of
                        // height zero.
                        foreach (var h in childItem.Negative)
                        {
                            var BarVertical = new Rectangle();
                            BarVertical.Height = h * uDivisor;
                            var colour = NColours[NIndex];

                            BarVertical.Fill = new SolidColorBrush(UIntToColour(colour));
                            BarVertical.Style = BarBorderStyle;
                            BarVertical.SnapsToDevicePixels = true;
                            BarVertical.Width = barWidth;
                            BarVertical.Margin = new Thickness(margin, 0, 0, 0);
                            mainNPanel.Children.Add(BarVertical);

                            Interlocked.Increment(ref NIndex);
                        }

                        mainStack.Children.Add(stack);
                    }
                }

                // Groups are added in ItemsSource order to the bar row and the title row, so the
                // two rows line up group by group.
                _horizontalStack.Children.Add(mainStack);
                _titleStack.Children.Add(mainTitleStack);
            }
        }

        /// <summary>
        /// Template parts are looked up again on every new template. The host's Loaded handler then
        /// rebuilds the chart once real sizes are known, because ActualHeight and ActualWidth can
        /// still be zero during this call.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _verticalLabels = GetTemplateChild("PART_VerticalLabels") as StackPanel;
            _horizontalStack = GetTemplateChild("PART_HorizontalStack") as StackPanel;
            _titleStack = GetTemplateChild("PART_TitleStack") as StackPanel;
            _backgroundMarkers = GetTemplateChild("PART_BackgroundMarkers") as Canvas;
            _contentHost = GetTemplateChild("PART_ContentHost") as Grid;

            _contentHost.Loaded += _contentHost_Loaded;

            SetupBars();
        }

        private void _contentHost_Loaded(object sender, RoutedEventArgs e)
        {
            SetupBars();
        }

        /// <summary>
        /// Builds the vertical axis labels and horizontal grid lines for both halves. Each half is
        /// split into four equal bands, labelled at a quarter, half, three quarters and all of
        /// highestValue.
        /// </summary>
        private void CreateMarkers(double highestValue, double borderHeight)
        {
            // Example: highestValue 50 gives steps of 12.5, so the labels read 12.5, 25, 37.5 and
            // 50.
            var val = highestValue / 4;

            var firstBorder = new Border();
            var secondBorder = new Border();

            firstBorder.Height = borderHeight;
            secondBorder.Height = borderHeight;

            _verticalLabels.Children.Add(firstBorder);
            _verticalLabels.Children.Add(secondBorder);

            var PFirstStack = new StackPanel();
            var NFirstStack = new StackPanel();

            // Only the positive label stack is pinned to the bottom, next to the centre line. The
            // negative stack starts at the top of its border, so its labels also start at the
            // centre line.
            PFirstStack.VerticalAlignment = VerticalAlignment.Bottom;

            firstBorder.Child = PFirstStack;
            secondBorder.Child = NFirstStack;




            // Each label band is a quarter of a half. With borderHeight 200 each band is 50
            // pixels.
            var divis = borderHeight / 4;


            for (int i = 1; i < 5; i++)
            {
                var PFirstLBorder = new Border();
                var NFirstLBorder = new Border();
                
                PFirstLBorder.Style = PositiveLabelBorderStyle;
                NFirstLBorder.Style = NegativeLabelBorderStyle;
                
                PFirstLBorder.Height = divis;
                NFirstLBorder.Height = divis;



                var PLTextBlock = new TextBlock();
                var NLTextBlock = new TextBlock();

                
                PLTextBlock.Style = PositiveLabelTextBlockStyle;
                NLTextBlock.Style = NegativeLabelTextBlockStyle;

                var itemVal = val * i;

                // Format "#0.##" shows at least one integer digit and at most two decimals,
                // dropping trailing zeros: 12.5 stays "12.5" and 25.0 becomes "25".
                var label = $"{itemVal:#0.##}";

                PLTextBlock.Text = label;
                NLTextBlock.Text = label;


                PFirstLBorder.Child = PLTextBlock;
                NFirstLBorder.Child = NLTextBlock;

                // Positive labels go in at the front, so the largest value ends up at the top.
                // Negative labels are appended, so values grow downward from the centre.
                PFirstStack.Children.Insert(0, PFirstLBorder);
                NFirstStack.Children.Add(NFirstLBorder);

                // With borderHeight 200, the first set of lines sits at y 50, 100, 150 and 200,
                // the last being the centre line. The second set is shifted by borderHeight to 250
                // through 400.
                var lineY = divis * i;

                var bottomLine = new Line();
                bottomLine.SnapsToDevicePixels = true;
                bottomLine.X1 = 0;

                bottomLine.Stroke = new SolidColorBrush(Colors.Black);

                bottomLine.Y1 = lineY;
                bottomLine.Y2 = lineY;

                // The right end of each line is bound to the marker canvas width, so grid lines
                // stretch with it without a rebuild. The same binding object is used for both
                // lines.
                Binding XBinding = new Binding();
                XBinding.Source = _backgroundMarkers;
                XBinding.Path = new PropertyPath("ActualWidth");

                BindingOperations.SetBinding(bottomLine, Line.X2Property, XBinding);

                var topLine = new Line();
                topLine.SnapsToDevicePixels = true;
                topLine.X1 = 0;
                topLine.Stroke = new SolidColorBrush(Colors.Black);

                lineY = (lineY) + borderHeight;

                topLine.Y1 = lineY;
                topLine.Y2 = lineY;

                BindingOperations.SetBinding(topLine, Line.X2Property, XBinding);

                _backgroundMarkers.Children.Add(bottomLine);
                _backgroundMarkers.Children.Add(topLine);
            }
        }

        /// <summary>
        /// Reads a packed 0xAARRGGBB value; each cast to byte keeps the low eight bits after the
        /// shift. Example: 0x80FF0000 gives alpha 0x80, red 0xFF, and green and blue 0, a
        /// half-transparent red.
        /// </summary>
        private static Color UIntToColour(uint colour)
        {
            byte a = (byte)(colour >> 24);
            byte r = (byte)(colour >> 16);
            byte g = (byte)(colour >> 8);
            byte b = (byte)(colour);


            return Color.FromArgb(
              (a),
              (r),
              (g),
              (b));
        }

    }
}
