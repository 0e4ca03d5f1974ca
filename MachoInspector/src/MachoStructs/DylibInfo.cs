/*
 * Describes one dynamic library, either named by a dylib load command or built directly from a
 * name. The reading constructor copies the version fields, reads every byte from the name offset
 * to the end of the command, and cuts the name at the first NUL.
 */
using MachoInspector.FileTypes;

namespace MachoInspector.MachoStructs
{
    public class DylibInfo
    {
        public readonly MachoFile Macho;
        public readonly string Name;
        public readonly uint Timestamp;
        public readonly uint CurrentVersion;
        public readonly uint CompatibilityVersion;

        /// The name is the NUL-terminated string at NameOffs from the command start, within cmdsize.
        public DylibInfo(MachoFile file, long lcOffset, DylibCommand cmd)
        {
            Macho = file;
            Timestamp = cmd.Timestamp;
            CurrentVersion = cmd.CurrentVersion;
            CompatibilityVersion = cmd.CompatibilityVersion;
            // An offset at or past cmdsize is rejected; without this check the unsigned
            // subtraction below would give a zero or wrapped length.
            if (cmd.NameOffs >= cmd.Command.CmdSize)
                throw new InvalidDataException("Dylib name outside its command");
            // Example: cmdsize 56 and name offset 24 give a 32-byte buffer read from 24 bytes into
            // the command.
            byte[] raw = new byte[cmd.Command.CmdSize - cmd.NameOffs];
            using (Stream? buf = file.GetBuffer(lcOffset + cmd.NameOffs, raw.Length))
            {
                if (buf == null)
                    throw new EndOfStreamException();
                // Passing false lets a short read end without throwing; any bytes left unread stay
                // zero, so GetString stops at them.
                buf.ReadAtLeast(raw, raw.Length, false);
            }
            Name = OsxFile.GetString(raw);
        }

        /// <summary>
        /// The name-only form leaves Timestamp and both versions at 0.
        /// </summary>
        public DylibInfo(MachoFile file, string name)
        {
            Macho = file;
            Name = name;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
