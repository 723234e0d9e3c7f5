using System;
using System.Text;

namespace MelvoVia.Utilities
{
    public static class RandomHelper
    {
        private static readonly Random random = new Random();

        /// <summary>
        /// A string of size random letters, upper case unless lowerCase is set.
        /// </summary>
        public static string RandomString(int size, bool lowerCase)
        {
            var builder = new StringBuilder(size);
            for (int i = 0; i < size; i++)
            {
                builder.Append((char)('A' + random.Next(26)));
            }
            return lowerCase ? builder.ToString().ToLower() : builder.ToString();
        }
    }
}
