namespace MachoInspector.MachoStructs
{
    /// A bind found in a fixup chain; Chain is the pointer's file offset.
    public struct ChainBindEntry
    {
        public long Chain;
        public long Addend;
        public ImportSymbol? Symbol;
    }

    /// A rebase found in a fixup chain; Chain is the pointer's file offset.
    public struct ChainRebaseEntry
    {
        public long Chain;
        public long Target;
        public int High8;
    }
}
