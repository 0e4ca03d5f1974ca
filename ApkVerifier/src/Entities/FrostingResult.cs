namespace ApkVerifier.Entities
{
    /// <summary>
    /// Outcome of the frosting block: after loading, whether the store signature verified; after
    /// the file check, whether the file digest matched as well.
    /// </summary>
    public class FrostingResult
    {
        public readonly bool Valid;

        public FrostingResult(bool valid)
        {
            Valid = valid;
        }
    }
}
