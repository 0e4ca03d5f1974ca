using CommonZip.Zip;
using CALRIVIO.Parsers.Context;
using CALRIVIO.Parsers.Logging;
using System;

namespace CALRIVIO.Parsers.Android.Context;


public class ApkContext : ParserContext
{
    public override string Name => "Apk Info";

    // --- --- ---

    public ApkContext(ICalrivioLogger log) : base(log)
    {
    }

    public override AbstractParser CreateParser(ICalrivioLogger log)
    {
        return new CalrivioApkParser(log);
    }

    /// <summary>
    /// A package is recognized only if it is a zip holding AndroidManifest.xml whose first chunk
    /// header looks plausible.
    /// </summary>
    public override bool Recognize(ICalrivioLogger log, ScratchPad data)
    {
        var magic = data.GetHeader(4);
        // Checks only the first two magic bytes; the archive open below does the rest.
        if (magic.Length < 4 || magic[0] != 'P' || magic[1] != 'K')
        {
            return false;
        }
        
        // Open as zip
        using var zip = new ZipArchive(data.Data, ZipArchiveMode.Read, true);
        var x = zip.GetEntry("AndroidManifest.xml");
        if (x is null)
        {
            return false;
        }
        
        // And test manifest
        var manBuf = x.ReadPart(0x08);
        // Fewer than eight bytes cannot hold the header fields read next.
        if (manBuf.Length < 0x08)
        {
            return false;
        }

        var test1 = BitConverter.ToUInt16(manBuf, 0x02);
        var test2 = BitConverter.ToUInt32(manBuf, 0x04);
        // The header size must be at least eight, no larger than the chunk size, and the chunk
        // must fit inside the entry.
        if (test1 < 0x08 || test1 > test2 || test2 > x.Length)
        {
            return false;
        }

        return true;
    }
}
