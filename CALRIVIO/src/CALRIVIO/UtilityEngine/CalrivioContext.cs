namespace CALRIVIO.UtilityEngine
{
  /// <summary>
  /// An instance of this class contains the key variables required to
  /// manage the various levels of the CALRIVIO infrastructure.
  /// </summary>
  public class CalrivioContext
  {
    public string ProductName;
    public string ProductVersion;
    public int SpecVersion;
    public string ScannerPath;
    public bool Indent;
    public bool IgnoreLocale;
    public string SocketName;
    public OperatingMode Mode;

    /// <summary>
    /// Every field is set straight from its argument, and null strings are kept as given.
    /// </summary>
    public CalrivioContext(string productName, string productVersion, int specVersion,
      string scannerPath, bool indent, bool ignoreLocale, string unixSockName,
      OperatingMode mode)
    {
      ProductName = productName;
      ProductVersion = productVersion;
      SpecVersion = specVersion;
      ScannerPath = scannerPath;
      Indent = indent;
      IgnoreLocale = ignoreLocale;
      // The constructor parameter unixSockName is stored as SocketName; no other conversion or
      // check is applied.
      SocketName = unixSockName;
      Mode = mode;
    }
  }
}
