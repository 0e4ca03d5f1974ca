namespace ParsersStub
{
    /// Lends a file's single Reader to one owner at a time. Implemented by DexFile
    /// (DexFile.cs:1632-1662), used by InstructionReader (:288, :948). ParsedFile does not implement it.
    public interface IUsingReader
    {
        BinaryReader LockReader(object owner);
        void Unlock(object owner);
    }
}
