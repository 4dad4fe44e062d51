/*
 * Validation rule that fails any value whose string form is empty, and reports "*" as the error
 * content.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var result = new ValidationResult(true, null);
            if (value == null)
            {
                value = string.Empty;
            }
            // Only the length is checked, so a single space passes, while null, mapped to empty
            // above, fails.
            if (value.ToString().Length <= 0)
            {
                result = new ValidationResult(false, "*");
            }

            return result;
        }
    }
}
