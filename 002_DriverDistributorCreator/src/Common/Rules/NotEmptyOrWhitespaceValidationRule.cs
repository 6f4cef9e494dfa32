using System.Globalization;
using System.Windows.Controls;
using DriverDistributor.Localization;

namespace DriverDistributor.Common.Rules
{
    /// <summary>
    /// Fails for empty or blank text, but only once the field is dirty (left by the user), so a
    /// new form does not open full of errors.
    /// </summary>
    public class NotEmptyOrWhitespaceValidationRule : ValidationRule
    {
        public bool IsDirty { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (IsDirty && string.IsNullOrWhiteSpace(value as string))
            {
                return new ValidationResult(false, Resource.FIELD_REQUIRED);
            }

            return ValidationResult.ValidResult;
        }
    }
}
