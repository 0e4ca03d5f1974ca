/*
 * Tools a dex file may be built by; UNKNOWN comes first, so it is the default value.
 */
namespace DexInspector
{
    public enum Compiler
    {
        UNKNOWN,
        DX,
        DEXMERGE,
        DEXLIB_1,
        DEXLIB_2,
        DEXLIB_2b,
        JACK,
        JACK_3,
        JACK_4,
        JACK_4_12,
        JACK_5
    }
}
