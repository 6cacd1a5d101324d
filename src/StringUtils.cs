/*
 * String extension helpers for cutting build-output lines around the first match of a marker.
 */
using System;

namespace VSSpeeder
{
    public static class StringUtils
    {
        public static string Inner(this string value, string start, string end)
        {
            var s = value.IndexOf(start);
            if (s < 0)
                throw new ArgumentOutOfRangeException("start");
            s += start.Length;
            var e = value.IndexOf(end, s);
            // If end is not found, e is -1 and Substring throws.
            return value.Substring(s, e - s);
        }
        public static string End(this string value, int charsFromEnd)
        {
            if (charsFromEnd >= value.Length)
                return value;

            return value.Substring(value.Length - charsFromEnd, charsFromEnd);

        }

        public static string UpTo(this string value, string end)
        {
            if (value == null)
                return null;

            var idx = value.IndexOf(end);
            // A match at index 0 returns the whole string, so "(x".UpTo("(") is "(x".
            if (idx>0)
                return value.Substring(0, idx);

            return value;
        }
        public static string After(this string value, string from)
        {
            var idx = value.IndexOf(from);
            if (idx>=0)
                return value.Substring(idx+from.Length);

            // No match returns null, whereas UpTo returns the input unchanged.
            return null;
        }
    }
}
