/*
 * Exception for unsupported parsing, raised as a NotImplementedException.
 */
using CALRIVIO.Parsers;

internal class ParsingNotSupportedException : NotImplementedException
{
    public ParsingNotSupportedException(string msg) : base(msg) {}
}
