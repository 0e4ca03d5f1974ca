using CALRIVIO.Parsers.Logging;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.Parsers.Utility;

namespace CALRIVIO.Parsers.Osx;

/// <summary>
/// Placeholder parser for the disk images DmgContext recognizes: LoadFromStream only throws
/// NotSupportedException.
/// </summary>
public class CalrivioDmgParser : AbstractParser
{
   private const string Tag = nameof(CalrivioDmgParser);

   public CalrivioDmgParser(ICalrivioLogger log) : base(log)
   {
   }

   public override KRawData LoadFromStream(Stream s, bool leaveOpen, CancellationToken token)
   {
      throw new NotSupportedException("DMG parsing is not implemented");
   }
}
