namespace Shared
{
    public static class DoubleExtensions
    {
        /// <summary>
        /// Whether the value lies between min and max, both included.
        /// </summary>
        public static bool IsBetween(this double value, double min, double max)
        {
            return value >= min && value <= max;
        }
    }
}
