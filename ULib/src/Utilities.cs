using System;

namespace ULib
{
    public static class Utilities
    {
        private static readonly Random Randomizer = new Random();

        /// <summary>
        /// Unix time in milliseconds.
        /// </summary>
        public static long GetLongTimestamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        public static long GetLongTimestamp(DateTime time)
        {
            return new DateTimeOffset(time).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// A whole number from min to max, both ends included.
        /// </summary>
        public static int Random(int min, int max)
        {
            lock (Randomizer)
            {
                return Randomizer.Next(min, max + 1);
            }
        }

        /// <summary>
        /// Quotes a CSV field when it holds a comma, a quote or a line break, doubling the quotes
        /// inside; null gives an empty field.
        /// </summary>
        public static string ToCsvValue(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return value;
            }
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
