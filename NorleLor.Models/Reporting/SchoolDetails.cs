/*
 * Holds a school name as plain text.
 */
namespace NorleLor.Models.Reporting
{
    public class SchoolDetails
    {
        public string Name { get; set; }
    }
}
