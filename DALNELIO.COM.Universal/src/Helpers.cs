/*
 * Formats an optional float as fixed-point text with a chosen number of decimals, and returns an
 * empty string when there is no value.
 */
namespace DALNELIO.COM.Universal
{
    public class Helpers
    {
        public static string FormatNumber(float? value, int numberOfDecimalPlaces)
        {
            if (value != null)
            {
                // Builds a fixed-point specifier: 2 gives "F2", so 3.14159 becomes "3.14". No
                // format provider is passed, so the current culture picks the decimal separator.
                string format = $"F{numberOfDecimalPlaces}";
                return string.Format("{0:" + format + "}", value);
            }
            return string.Empty;
        }
    }
}
