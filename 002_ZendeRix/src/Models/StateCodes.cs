/*
 * Holds a code and name string pair, which are blanked on dispose and can be cloned.
 */
using System;

namespace ZendeRix.Models
{
    public class StateCodes : IDisposable
    {
        public string code { get; set; } = "";
        public string name { get; set; } = "";



        public void Dispose()
        {
            code = "";
            name = "";
        }
        public StateCodes ShallowCopy()
        {
            // MemberwiseClone copies both string references into a new instance, so later edits to
            // either object leave the other unchanged.
            return (StateCodes)this.MemberwiseClone();
        }
    }
}
