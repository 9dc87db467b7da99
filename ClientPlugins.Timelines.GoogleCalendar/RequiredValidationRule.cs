/*
 * Fails with a looked-up message when the value is null or its string form is empty; any other
 * value, whitespace included, passes.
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
            // Null becomes an empty string so the ToString call below cannot throw.
            var valueStr = value ?? string.Empty;
            if (valueStr.ToString().Length <= 0)
            {
                result = new ValidationResult(false, StringLookup.Lookup(7802));
            }

            return result;
        }
    }
}
