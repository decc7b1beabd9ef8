namespace ZendeRix.Models.ecwid
{
    /// <summary>
    /// The pieces of an Ecwid product create/update request and its replies
    /// (cs/PelbeVanOnlineItemHelper): the product's options with their choices, the id of a new
    /// product and of a new combination.
    /// </summary>
    public class productadd
    {
        /// <summary>A product option (Color, Size ...) with its choices; the same shape as a read product's option.</summary>
        public class Option : products.Option
        {
        }

        /// <summary>One choice of an option, with its price modifier.</summary>
        public class Choice : products.Choice
        {
        }

        /// <summary>The reply to a product write: new id, or the update count.</summary>
        public class ecwid_insert_id : ZendeRix.Models.ecwid.ecwid_insert_id
        {
        }

        /// <summary>The reply to a new combination: its id.</summary>
        public class ecwid_variantid : ZendeRix.Models.ecwid.ecwid_variantid
        {
        }
    }
}
