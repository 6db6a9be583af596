/*
 * Nested chart data for a year overview. A YearOverView holds overview reports, and each report
 * supplies pie slices, bar groups, a second set of bar groups, event log rows and line points.
 * YearOverView uses a string Id, while OverViewReport uses a Guid.
 */
using System;
using System.Collections.Generic;

namespace NorleLor.Models.Reporting
{
    public class YearOverView
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Order is a plain int, and these types do not sort by it.
        /// </summary>
        public int Order { get; set; }

        public IEnumerable<OverViewReport> Reports{ get; set; }
    }

    public class OverViewReport
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public IEnumerable<PieItem> PieItems { get; set; }

        public IEnumerable<BarItemGroup> BarItemGroups { get; set; }

        /// <summary>
        /// Uses the same BarItemGroup shape as BarItemGroups, so both sets carry the same fields.
        /// </summary>
        public IEnumerable<BarItemGroup> Top3BarItemsGroups { get; set; }

        /// <summary>
        /// Reuses the EventLogReport row, so colours here are uint values, whereas chart colours
        /// elsewhere in this file are strings.
        /// </summary>
        public IEnumerable<EventLogReport> EventLogs { get; set; }

        public IEnumerable<LineItem> LineItems { get; set; }
    }

    public class PieItem
    {
        public string Colour { get; set; }
        public string Title { get; set; }
        public int Value { get; set; }
        public int Order { get; set; }
    }

    public class LineItem
    {
        public string Title { get; set; }
        public string SubTitle { get; set; }
        /// <summary>
        /// Holds a double, unlike the int Value of PieItem.
        /// </summary>
        public double Value { get; set; }
    }

    public class BarItemGroup
    {
        public string Title { get; set; }

        public IEnumerable<BarItem> BarItems { get; set; }
    }

    public class BarItem
    {
        public bool IsDisabled { get; set; }
        /// <summary>
        /// Negative and positive values are held in separate integer sequences, each next to its
        /// own sequence of colour strings.
        /// </summary>
        public IEnumerable<string> NColours { get; set; }
        public IEnumerable<int> Negative { get; set; }
        public IEnumerable<string> PColours { get; set; }
        public IEnumerable<int> Positive { get; set; }
        public string Title { get; set; }
        public string IconName { get; set; }
    }
}
