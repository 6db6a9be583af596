/*
 * Per-school settings: integer-keyed flags plus the last sync time.
 */
using System;

namespace NorleLor.Models.StandardModels
{
    public class SchoolSetting
    {
        public int Id { get; set; }
        public bool IsDisableBehaviourStepDown { get; set; }
        public bool IsConsolidateAllPupilEvents { get; set; }
        public DateTime LastSyncTime { get; set; }
        public bool AlwaysOnTop { get; set; }
    }
}
