namespace ParsersStub
{
    /// <summary>
    /// Lends a file's single Reader to one owner at a time. Implemented by DexFile and used by
    /// InstructionReader. ParsedFile does not implement it.
    /// </summary>
    public interface IUsingReader
    {
        BinaryReader LockReader(object owner);
        void Unlock(object owner);
    }
}
