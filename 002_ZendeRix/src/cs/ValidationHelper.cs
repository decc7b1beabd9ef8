using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace ZendeRix.cs
{
    /// <summary>
    /// Checks a model against its data-annotation rules ([Required], [Range], [StringLength] ...).
    /// </summary>
    public static class ValidationHelper
    {
        /// <summary>The broken rules' messages, one a line; "" when the object is valid (or null).</summary>
        public static string ValidateObject(object obj)
        {
            if (obj == null) return "";
            var results = new List<ValidationResult>();
            Validator.TryValidateObject(obj, new ValidationContext(obj), results, validateAllProperties: true);
            return string.Join(Environment.NewLine, results.Select(r => r.ErrorMessage).Where(m => !string.IsNullOrEmpty(m)));
        }
    }
}
