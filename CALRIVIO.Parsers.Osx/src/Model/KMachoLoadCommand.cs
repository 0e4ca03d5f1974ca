/*
 * Records one load command as a name, a file offset and a size, all optional, and renders it as a
 * three-cell table row. The nested RowHeader supplies localized column captions under the same
 * keys that ToTableRow uses, so a caller builds the header once and then adds one row per command.
 */
using CALRIVIO.Parsers.Osx.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Osx.Model
{
    [DataContract]
    public class KMachoLoadCommand : KRawData
    {
        [DataMember(Name = "cmd", EmitDefaultValue = false)]
        public string? Cmd;

        /// <summary>
        /// Offset and Size are written even when null.
        /// </summary>
        [DataMember(Name = "offset", EmitDefaultValue = true)]
        public long? Offset;

        [DataMember(Name = "size", EmitDefaultValue = true)]
        public uint? Size;

        public KMachoLoadCommand()
        {
        }

        public KMachoLoadCommand(string? cmd, long? offset, uint? size)
        {
            Cmd = cmd;
            Offset = offset;
            Size = size;
        }

        public KUITableRow ToTableRow(LocalizationMacho loc)
        {
            var tableRow = new KUITableRow();
            tableRow.Add("CmdName", CleanupString(Cmd)!);
            // A missing value gives a null cell rather than text; otherwise it is lowercase hex
            // padded to six digits, so offset 4096 gives "001000" and size 72 gives "000048".
            tableRow.Add("CmdOffset", Offset?.ToString("x6"));
            tableRow.Add("CmdSize", Size?.ToString("x6"));
            return tableRow;
        }

        public class RowHeader
        {
            public KUIPrimitive CmdName;
            public KUIPrimitive CmdOffset;
            public KUIPrimitive CmdSize;

            public RowHeader(LocalizationMacho loc)
            {
                CmdName = loc.LCmdName;
                CmdOffset = loc.LCmdOffset;
                CmdSize = loc.LCmdSize;
            }

            /// <summary>
            /// Keys match those in ToTableRow, so each cell is paired with its column.
            /// </summary>
            public KUITableHeaderItem[] ToHeader()
            {
                return
                    [
                        new KUITableHeaderItem("CmdName", CmdName),
                        new KUITableHeaderItem("CmdOffset", CmdOffset),
                        new KUITableHeaderItem("CmdSize", CmdSize),
                    ];
            }
        }
    }
}
