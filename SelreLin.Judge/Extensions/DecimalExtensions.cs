namespace SelreLin.Judge.Extensions
{
    public static class DecimalExtensions
    {
        /// <summary>
        /// True when the value has no fractional part: 12 and 12.0, not 12.5.
        /// </summary>
        public static bool IsWhole(this decimal value)
        {
            return decimal.Truncate(value) == value;
        }
    }
}
