namespace ApkVerifier {
    /// <summary>
    /// Imported statically by the verity tree builder; it holds no member that the builder uses.
    /// </summary>
    public static class Common {
    }
}
