/*
 * Holds a pupil name, their total and their class name as plain values.
 */
namespace NorleLor.Models.Reporting
{
    public class PupilScore
    {
        public string Name { get; set; }
        public int Total { get; set; }
        public string ClassName { get; set; }
    }
}
