namespace ZendeRix.Models
{
    public partial class AccTransMoreDetails
    {
        /// <summary>
        /// The name an attachment is shown under: the stored file name without the 8-character
        /// random prefix and underscore it was saved with ("k3J9xQ2a_bill.pdf" shows as "bill.pdf").
        /// A name without such a prefix is shown as it is.
        /// </summary>
        public static string DisplayNameOf(string stored)
        {
            var name = System.IO.Path.GetFileName(stored ?? "");
            return name.Length > 9 && name[8] == '_' ? name.Substring(9) : name;
        }
    }
}
