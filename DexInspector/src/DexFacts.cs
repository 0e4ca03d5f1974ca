namespace DexInspector
{
    /// <summary>
    /// Traits of a dex file collected while loading; DetectCompiler reads them.
    /// </summary>
    public enum DexFacts
    {
        UNSORTED_STRING_TABLE,
        DEXLIB2_MAP_TYPE_ORDER,
        NULL_INTERFACES,
        DX_MAP_TYPE_ORDER,
        DEXMERGE_MAP_TYPE_ORDER,
        JACK_4_12,
        JACK_3x,
        JACK_4x,
        JACK_5x,
        JACK_ANON_METHODS,
        JACK_EMITTER,
        JAVAC_ANON_METHODS,
        OVERLAPPED_STRINGS
    }
}
