using System.Collections.Generic;

namespace BarGraphs.Models
{
    /// <summary>
    /// One bar of the graph: the positive counts stacked above the line, the negative ones below, with their colours
    /// </summary>
    public class DuplexBarItem
    {
        public string Title { get; set; }

        public IEnumerable<int> Positive { get; set; }

        public IEnumerable<int> Negative { get; set; }

        /// <summary>
        /// Read by position alongside Positive, so it needs at least as many entries or drawing
        /// throws.
        /// </summary>
        public IEnumerable<uint> PColours { get; set; }

        public IEnumerable<uint> NColours { get; set; }
    }
}
