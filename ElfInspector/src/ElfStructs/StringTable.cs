namespace ElfInspector.ElfStructs
{
    /// Raw bytes of a string table; the padding bytes after Length stay 0 and end the last string.
    public class StringTable
    {
        public byte[] Content;
        public int Length;              // bytes read from the file
        public int DeclaredSize;        // size given by the header
        public bool IsCorrupted;

        public StringTable(int length, int padding, int declaredSize)
        {
            Length = length;
            Content = new byte[length + padding];
            DeclaredSize = declaredSize;
        }
    }
}
