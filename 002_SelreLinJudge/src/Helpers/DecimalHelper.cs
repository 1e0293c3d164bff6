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
    }
}
