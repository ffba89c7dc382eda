using System;
using System.Text;

namespace MelveDex.Core
{
    /// <summary>Small helpers for building terminal requests.</summary>
    public static class Helpers
    {
        private static readonly Random Random = new Random();

        /// <summary>A string of the given number of random decimal digits (a reference number).</summary>
        public static string GetRandomDigits(int count)
        {
            var digits = new StringBuilder(count);
            lock (Random)
            {
                for (int i = 0; i < count; i++)
                    digits.Append((char)('0' + Random.Next(10)));
            }
            return digits.ToString();
        }
    }
}
