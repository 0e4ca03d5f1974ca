using System;

namespace ApkVerifier.Utils
{
    /// <summary>
    /// Search for one byte pattern; the span search of the runtime does the work.
    /// </summary>
    public class BoyerMoore
    {
        private readonly byte[] _pattern;

        public BoyerMoore(byte[] pattern)
        {
            _pattern = pattern;
        }

        /// <summary>
        /// Returns the index of the first match at or after startIndex, or -1 when there is none.
        /// </summary>
        public int Search(byte[] haystack, int startIndex)
        {
            var start = Math.Min(Math.Max(startIndex, 0), haystack.Length);
            var found = haystack.AsSpan(start).IndexOf(_pattern);
            return found < 0 ? -1 : start + found;
        }
    }
}
