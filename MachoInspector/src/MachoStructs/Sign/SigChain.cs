/*
 * Pairs an overall validity flag with an ordered array of SigInfo certificate entries.
 */
using System.ComponentModel.DataAnnotations;

namespace MachoInspector.MachoStructs.Sign;

public record struct SigChain(
    bool Valid,
    SigInfo[] Chain
)
{
    public readonly bool Valid = Valid;

    [MinLength(1)]
    public readonly SigInfo[] Chain = Chain;

    /// <summary>
    /// Gives e.g. "Valid sig: A -&gt; B", built from each entry's own ToString.
    /// </summary>
    public override string ToString() => (Valid ? "Valid" : "Invalid") + " sig: " + string.Join(" -> ", Chain);
}
