/*
 * Pairs a raw load command header with its owning file and the file offset it was read from.
 * ToString shows the command type, the offset as eight hex digits, and cmdsize.
 */
using MachoInspector.FileTypes;

namespace MachoInspector.MachoStructs
{
    public class LCHeader
    {
        public readonly MachoFile Macho;
        public readonly long Offset;
        public readonly LoadCommand Command;

        public LCHeader(MachoFile file, long offset, LoadCommand cmd)
        {
            Macho = file;
            Offset = offset;
            Command = cmd;
        }

        public override string ToString()
        {
            return $"{Command.Cmd}: {Offset:x8} ({Command.CmdSize})";
        }
    }
}
