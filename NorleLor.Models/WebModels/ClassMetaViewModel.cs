/*
 * Holds four boolean flags that describe a class for display.
 */
using System.ComponentModel.DataAnnotations;

namespace NorleLor.Models.WebModels
{
    public class ClassMetaViewModel
    {
        public bool IsSecondarySchool { get; set; }
        public bool IsRegGroup { get; set; }
        public bool IsTemporaryClass { get; set; }
        public bool IsXporterClass { get; set; }
    }
}
