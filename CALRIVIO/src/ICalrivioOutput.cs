/*
 * Supplies streams for a scan's main output and per-language localization.
 */
using System.IO;

public interface ICalrivioOutput
{
    Stream Create();
    Stream OpenLocalization(string lang);
}
