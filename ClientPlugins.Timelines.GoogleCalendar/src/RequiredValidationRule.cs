/*
 * WPF validation rule that fails any value whose string form is empty.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var validationResult = new ValidationResult(true, null);
            // Null becomes an empty string so the ToString call below cannot throw, and null fails
            // as empty.
            if (value == null) 
                value = string.Empty;

            // Only the length is checked, so whitespace such as " " passes.
            if (value.ToString().Length <= 0)
                validationResult = new ValidationResult(false, "Callendar name can't be empty."); 
            return validationResult;
        }
    }
}
