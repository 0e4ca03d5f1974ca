/*
 * Identifies APK input and supplies its parser. Recognize checks for a zip signature, opens the
 * data as a zip archive, and requires an AndroidManifest.xml entry whose leading chunk header is
 * self-consistent.
 */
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

    public override bool Recognize(ICalrivioLogger log, ScratchPad data)
    {
        var magic = data.GetHeader(4);
        if (magic.Length < 4 || magic[0] != 'P' || magic[1] != 'K')
        {
            return false;
        }
        
        // Open as zip
        using var zip = new ZipArchive(data.Data, ZipArchiveMode.Read, true);
        var manifest = zip.GetEntry("AndroidManifest.xml");
        if (manifest is null)
        {
            return false;
        }
        
        // And test manifest
        var manBuf = manifest.ReadPart(0x08);
        if (manBuf.Length < 0x08)
        {
            return false;
        }

        // Bytes 2–3 hold the header size and bytes 4–7 the total chunk size. For example, header 8
        // and chunk 1200 pass only if the manifest entry is at least 1200 bytes long.
        var headerSize = BitConverter.ToUInt16(manBuf, 0x02);
        var chunkSize = BitConverter.ToUInt32(manBuf, 0x04);
        if (headerSize < 0x08 || headerSize > chunkSize || chunkSize > manifest.Length)
        {
            return false;
        }

        return true;
    }
}
