using MachoInspector.FileTypes;

namespace MachoInspector.MachoStructs
{
    public class ImportSymbol
    {
        public readonly MachoFile Macho;
        /// 1..n: LC_LOAD_DYLIB order; 0: this image; -1 main executable, -2 flat lookup, -3 weak lookup.
        public readonly int? LibraryOrdinal;
        public readonly bool WeakImport;
        public readonly string? SymbolName;

        public ImportSymbol(MachoFile file, int? libraryOrdinal, bool weakImport, string? symbolName)
        {
            Macho = file;
            LibraryOrdinal = libraryOrdinal;
            WeakImport = weakImport;
            SymbolName = symbolName;
        }

        /// The library the symbol is bound from; null for the special lookups and unknown ordinals.
        public DylibInfo? Library
        {
            get
            {
                if (LibraryOrdinal == 0)
                    return Macho.SelfDylib;
                if (LibraryOrdinal > 0 && LibraryOrdinal <= Macho.Dylibs.Count)
                    return Macho.Dylibs[LibraryOrdinal.Value - 1];
                return null;
            }
        }

        public override string ToString()
        {
            return $"{Library?.Name}: {SymbolName}";
        }
    }
}
