using System.Globalization;

namespace SelreLin.Judge.Helpers
{
    public static class DecimalHelper
    {
        /// <summary>
        /// The value, or the nearer bound when it lies outside min..max.
        /// </summary>
        public static decimal Clamp(this decimal value, decimal min, decimal max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// True for empty text or a number as the measurements are read: digits with a decimal
        /// point of the current culture.
        /// </summary>
        public static bool IsEmptyOrNumber(string text)
        {
            return string.IsNullOrEmpty(text)
                || decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out _);
        }
    }
}
