namespace MachoInspector.MachoStructs
{
    /// State of the bind-opcode interpreter. A struct: each yielded bind is a copy while the
    /// interpreter keeps changing its own.
    public struct ImportCommand
    {
        public SegmentInfo? Seg;
        public ulong SegOffset;
        public int? LibraryOrdinal;
        public bool WeakImport;
        public string? SymbolName;
        public byte Type;
        public long Addend;
        public bool Lazy;
    }

    /// An import found through the indirect symbol table (LC_DYSYMTAB).
    public struct OldImportCommand
    {
        public SegmentInfo? Seg;
        public ulong SegOffset;
        public Symbol? Symbol;
        public int? LibraryOrdinal;
        public bool WeakImport;
        public bool Lazy;
        public byte Type;
        public long Addend;
    }
}
