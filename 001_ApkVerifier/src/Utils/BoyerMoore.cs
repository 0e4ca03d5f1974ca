using System;

namespace ApkVerifier.Utils
{
    /// <summary>
    /// Boyer-Moore-Horspool search for one byte pattern: the pattern is compared from its last byte,
    /// and on a mismatch the window jumps by the distance of the window's last byte from the end of
    /// the pattern.
    /// </summary>
    public class BoyerMoore
    {
        private readonly byte[] _pattern;
        private readonly int[] _shift;

        public BoyerMoore(byte[] pattern)
        {
            _pattern = pattern;
            _shift = new int[256];
            for (var i = 0; i < _shift.Length; i++)
                _shift[i] = pattern.Length;
            for (var i = 0; i < pattern.Length - 1; i++)
                _shift[pattern[i]] = pattern.Length - 1 - i;
        }

        /// <summary>
        /// Returns the index of the first match at or after startIndex, or -1 when there is none.
        /// </summary>
        public int Search(byte[] haystack, int startIndex)
        {
            var last = _pattern.Length - 1;
            var pos = Math.Max(startIndex, 0);
            while (pos + last < haystack.Length)
            {
                var i = last;
                while (i >= 0 && haystack[pos + i] == _pattern[i])
                    i--;
                if (i < 0)
                    return pos;
                pos += _shift[haystack[pos + last]];
            }

            return -1;
        }
    }
}
