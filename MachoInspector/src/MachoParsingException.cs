/*
 * Exception type for Mach-O parsing failures, with a message-only constructor and a
 * message-plus-inner-cause constructor.
 */
namespace MachoInspector
{
    public class MachoParsingException : Exception
    {
        public MachoParsingException(string message) : base(message)
        {
        }

        public MachoParsingException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
