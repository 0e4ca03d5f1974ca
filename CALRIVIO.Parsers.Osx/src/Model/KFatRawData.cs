/*
 * Holds the architecture slices of a multi-architecture Mach-O container and renders them as
 * localized UI. The public ToUI loads the Mach-O localization and passes it to the private
 * overload, which wraps the tab control from UIMachs in a spacious row list. Each non-null slice
 * becomes one tab titled by its architecture.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CALRIVIO.Parsers.Osx.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.Parsers.Osx.Model;

[DataContract]
// ReSharper disable once InconsistentNaming
public class KFatRawData : KRawData
{
   [DataMember(Name = "machs", EmitDefaultValue = false)]
   public List<KMachoRawData> Machs;

   public KFatRawData()
   {
   }

   public KFatRawData(List<KMachoRawData> machs) =>
      Machs = machs;

   private KUILayoutItem UIMachs(LocalizationLoader ll, LocalizationMacho loc)
   {
      // Null or empty Machs gives no tab control, so the caller's null filter leaves the list
      // empty.
      if ((Machs?.Count ?? 0) == 0)
      {
         return null;
      }

      // Select runs after Where, so i counts only non-null slices. Keys like "0.arch" and "1.arch"
      // stay distinct even when two slices share an architecture.
      return
         new KUITabControl
         {
            Style = new (),
            DefaultSelection = 0,
            Content = Machs
               .Where(x => x != null)
               .Select((x, i) =>
                  new KUITab(
                     (KUIPrimitive)(KUIVal)x.Summary?.Arch,
                     x.ToUI(ll, loc, false)?.
                        WithNavName((KUIPrimitive)(KUIVal)x.Summary?.Arch).
                        WithNavKey($"{i}.{x.Summary?.Arch}")))
               .ToList()
         };
   }

   private KUIVal ToUI(LocalizationLoader ll, LocalizationMacho loc) =>
      new KUIList()
         {
            Name = loc.InfoHeader,
            Style = new () { ListStyle.Row, ListStyle.Spacious },
            Content = new KUILayoutItem[]
            {
               UIMachs(ll, loc),
            }.Where(x => x != null).Cast<KUIVal>().ToList()
         }.
         WithNavKey();

   public override KUIVal ToUI(LocalizationLoader ll) =>
      ToUI(ll, ll.Load<LocalizationMacho>());
}
