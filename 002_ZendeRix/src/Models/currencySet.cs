/*
 * Holds an amount and a bill flag that defaults to true, with a memberwise copy.
 */
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    public class currencySet
    {
        public double amt {get; set;}
        public bool bill { get; set; } = true;

        public currencySet ShallowCopy()
        {
            return (currencySet)MemberwiseClone();
        }
    }
}
