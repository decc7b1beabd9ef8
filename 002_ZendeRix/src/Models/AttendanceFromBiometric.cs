/*
 * Holds one biometric attendance punch: staff name, time, and state text. Only the exact text "IN"
 * counts as an entry.
 */
using System;

namespace ZendeRix.Models
{
    public class AttendanceFromBiometric
    {
        public string staffName { get; set; } = "";
        public DateTime dateTime { get; set; }
        public string state { get; set; } = "";
        public bool isIN => state == "IN";
        public AttendanceFromBiometric ShallowCopy()
        {
            return (AttendanceFromBiometric)MemberwiseClone();
        }
    }
}
