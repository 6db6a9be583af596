namespace PieArc.Models
{
    /// <summary>
    /// One slice of a pie chart
    /// </summary>
    public class PieArcItem
    {
        public uint Colour { get; set; }

        public string Title { get; set; }

        public int Value { get; set; }
    }
}
