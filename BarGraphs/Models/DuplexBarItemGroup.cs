using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BarGraphs.Models
{
    /// <summary>
    /// A titled group of bars (one week), which the graph shows as one of its items
    /// </summary>
    public class DuplexBarItemGroup : IEnumerable<DuplexBarItem>
    {
        public string Title { get; set; }

        public IEnumerable<DuplexBarItem> BarItems { get; set; }

        public IEnumerator<DuplexBarItem> GetEnumerator()
        {
            // A null BarItems enumerates as empty, so the graph sees a group with no bars instead
            // of throwing.
            return (BarItems ?? Enumerable.Empty<DuplexBarItem>()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
