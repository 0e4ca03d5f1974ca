using System;
using System.IO;
using System.Globalization;

namespace CALRIVIO.UtilityEngine
{
  public class CalrivioFileOutput: ICalrivioOutput
  {
    private FileInfo OutFile;
      
    public CalrivioFileOutput(FileInfo outFile)
    {
      OutFile = outFile;
    }

    public Stream Create() 
    {
      return OutFile.Create();
    }

    public Stream OpenLocalization(string lang)
    {
      // Determine the localization file name from the OutFile and language.
      string name = OutFile.FullName;
      // The extension test ignores case, so "Out.JSON" is also trimmed before the language is
      // added.
      if (name.ToLower(CultureInfo.InvariantCulture).EndsWith(".json"))
        name = name.Substring(0,name.Length-".json".Length);
            // For example "out.json" with lang "de" becomes "out.de.json", and "out.txt" becomes
            // "out.txt.de.json".
            name = name + "." + lang + ".json";

      // Create and return the file.
      return File.Create(name);
    }
  }
}
