/*
 * Wraps a single DateTime sync time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace NorleLor.Models.WebModels
{
    public class TeacherLastSyncTime
    {
        public DateTime Time { get; set; }
    }
}
