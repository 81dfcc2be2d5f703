/*
 * Returns at most the first length characters, e.g. "Hello".Left(3) gives "Hel".
 */
using System;
using System.Linq;

namespace Fennotor.Common.Utils
{
    public static class StringExtensions
    {
        public static string Left(this string s, int length)
        {
            return s.Substring(0, Math.Min(s.Length, length));
        }
    }
}
