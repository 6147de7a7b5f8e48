/*
 * Provides a WPF validation rule that rejects an empty code entry.
 */
using System.Globalization;
using System.Windows.Controls;

namespace App.Validation
{
    public class CodeValidationRule:ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Both a null value and a value whose ToString is empty fail with "missing code"; any
            // other text passes.
            if (string.IsNullOrEmpty(value?.ToString()))
            {
                return new ValidationResult(false, "missing code");
            }

            return ValidationResult.ValidResult;
        }
    }
}
