/*
 * Holds parsed Android manifest data (a summary, permission names, component records and the raw
 * XML) as a data-contract object, and turns it into a UI layout tree. The public ToUI loads the
 * APK localization strings once and hands them to the private builder, which calls one section
 * builder per part of the manifest and drops every section that comes back null. Component
 * sections all filter the shared Components list through the type-based properties, so a null list
 * yields no component sections at all. Permissions are ranked so flagged ones come first, and the
 * localized-components table picks at most three label languages by how often they occur.
 */
using CALRIVIO.Parsers.Android.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System.Globalization;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Android.Model
{
    [DataContract]
    public class KApkManifest : KRawData
    {
        /// <summary>
        /// Tie-break order for the label language columns: languages with equal counts are placed
        /// in this order, and keys not listed here come after the listed ones.
        /// </summary>
        private static string[] DefaultLangOrder = { "en", "ru", "cn" };
        /// <summary>
        /// EmitDefaultValue = false means null fields are left out of the serialized output instead
        /// of being written as null.
        /// </summary>
        [DataMember(Name = "summary", EmitDefaultValue = false)]
        public KApkManSummary Summary;

        [DataMember(Name = "permissions", EmitDefaultValue = false)]
        public List<String> Permissions;
        [DataMember(Name = "components", EmitDefaultValue = false)]
        public List<KApkCompInfo> Components;

        [DataMember(Name = "xml", EmitDefaultValue = false)]
        public string Xml;

        public KApkManifest() { }
        /// <summary>
        /// Stores the references as given, with no copying or checking, so any of them may be null;
        /// each section builder below handles a null value by returning no section.
        /// </summary>
        public KApkManifest(KApkManSummary summary, List<String> perm, List<KApkCompInfo> components, string xml)
        {
            Summary = summary;
            Permissions = perm;
            Components = components;
            Xml = xml;
        }

        /// <summary>
        /// Matched by exact, case-sensitive lookup (default HashSet comparer) in UIPermission to
        /// decide whether a permission row is flagged.
        /// </summary>
        private static HashSet<string> DangerousPermissions = new HashSet<string>()
        {
            "android.permission.ACCEPT_HANDOVER",
            "android.permission.ACCESS_BACKGROUND_LOCATION",
            "android.permission.ACCESS_COARSE_LOCATION",
            "android.permission.ACCESS_FINE_LOCATION",
            "android.permission.ACCESS_MEDIA_LOCATION",
            "android.permission.ACTIVITY_RECOGNITION",
            "com.android.voicemail.permission.ADD_VOICEMAIL",
            "android.permission.ANSWER_PHONE_CALLS",
            "android.permission.BLUETOOTH_ADVERTISE",
            "android.permission.BLUETOOTH_CONNECT",
            "android.permission.BLUETOOTH_SCAN",
            "android.permission.BODY_SENSORS",
            "android.permission.BODY_SENSORS_BACKGROUND",
            "android.permission.CALL_PHONE",
            "android.permission.CAMERA",
            "android.permission.GET_ACCOUNTS",
            "android.permission.NEARBY_WIFI_DEVICES",
            "android.permission.POST_NOTIFICATIONS",
            "android.permission.PROCESS_OUTGOING_CALLS",
            "android.permission.READ_CALENDAR",
            "android.permission.READ_CALL_LOG",
            "android.permission.READ_CONTACTS",
            "android.permission.READ_EXTERNAL_STORAGE",
            "android.permission.READ_MEDIA_AUDIO",
            "android.permission.READ_MEDIA_IMAGES",
            "android.permission.READ_MEDIA_VIDEO",
            "android.permission.READ_MEDIA_VISUAL_USER_SELECTED",
            "android.permission.READ_PHONE_NUMBERS",
            "android.permission.READ_PHONE_STATE",
            "android.permission.READ_SMS",
            "android.permission.RECEIVE_MMS",
            "android.permission.RECEIVE_SMS",
            "android.permission.RECEIVE_WAP_PUSH",
            "android.permission.RECORD_AUDIO",
            "android.permission.SEND_SMS",
            "android.permission.USE_SIP",
            "android.permission.UWB_RANGING",
            "android.permission.WRITE_CALENDAR",
            "android.permission.WRITE_CALL_LOG",
            "android.permission.WRITE_CONTACTS",
            "android.permission.WRITE_EXTERNAL_STORAGE",
        };
        /// <summary>
        /// Returns the row together with its severity, which UIPermissions uses as the primary sort
        /// key: 0 for a null or unlisted name, otherwise the Yellow level read back from the row's
        /// controls after AddSeverity sets it. The cleaned name is built before the null check, so
        /// CleanupString also receives null entries.
        /// </summary>
        private (KUIPrimitive, uint) UIPermission(LocalizationApk loc, string name)
        {
            KUIPrimitive ret = new KUIPrimitive(CleanupString(name));
            if (name == null || !DangerousPermissions.Contains(name))
            {
                return (ret, 0);
            }

            // Only listed permissions get the localized hint, the severity and the reference link.
            ret.Hint = loc.DangerousPermission;
            ret.AddSeverity((uint)KUISuspicionLevel.Yellow)
            .AddHref("https://developer.android.com/reference/android/Manifest.permission");
            return (ret, ret.Controls.Severity.Value);
        }

        /// <summary>
        /// Each of these properties runs its filter over Components again on every access and
        /// returns null when Components is null; Application is the first APPLICATION record or
        /// null.
        /// </summary>
        private KApkCompInfo Application => Components?.FirstOrDefault(x => x.Type == CompType.APPLICATION);
        private IEnumerable<KApkCompInfo> Activities => Components?.Where(x => x.Type == CompType.ACTIVITY || x.Type == CompType.ACTIVITY_ALIAS);
        /// <summary>
        /// Main activities are picked by the record's own flag, not by type, so the same record can
        /// also appear in the Activities section.
        /// </summary>
        private IEnumerable<KApkCompInfo> MainActivities => Components?.Where(x => x.IsMainActivity);
        private IEnumerable<KApkCompInfo> Receivers => Components?.Where(x => x.Type == CompType.RECEIVER);
        private IEnumerable<KApkCompInfo> Services => Components?.Where(x => x.Type == CompType.SERVICE);
        private IEnumerable<KApkCompInfo> Providers => Components?.Where(x => x.Type == CompType.PROVIDER);

        private KUILayoutItem UIPermissions(LocalizationLoader ll, LocalizationApk loc)
        {
            // A null or empty list yields null, which ToUI filters out so no empty section is
            // shown.
            if ((Permissions?.Count ?? 0) != 0)
            {
                // Rows are sorted by severity descending, then by displayed text, so a listed
                // permission such as RECORD_AUDIO comes before an unlisted one whose text sorts
                // earlier alphabetically.
                return new KUIList()
                {
                    Name = loc.Permissions,
                    Style = new HashSet<ListStyle>() { ListStyle.CUSTOM, ListStyle.NAMED },
                    ItemsToShow = 30,
                    Content = Permissions?.Select(x => UIPermission(loc, x))
                    .OrderByDescending(x => x.Item2).ThenBy(x => x.Item1.AsString).Select(x => x.Item1).ToList()
                }.WithNavKey();
            }

            return null;
        }
        private KUILayoutItem UIActivities(LocalizationLoader ll, LocalizationApk loc)
        {
            // Count() enumerates the filter once for this check and again when the content is
            // built; the builders below follow the same pattern.
            if ((Activities?.Count() ?? 0) != 0)
            {
                return new KUIList()
                {
                    Name = loc.AllActivities,
                    Style = new HashSet<ListStyle>() { ListStyle.CUSTOM, ListStyle.NAMED },
                    ItemsToShow = 30,
                    Content = Activities?.Select(x => x.ToUI(ll)).ToList()
                }.WithNavKey();
            }

            return null;
        }
        private KUILayoutItem UIMainActivities(LocalizationLoader ll, LocalizationApk loc)
        {
            if ((MainActivities?.Count() ?? 0) != 0)
            {
                return new KUIList()
                {
                    Name = loc.MainActivities,
                    Style = new HashSet<ListStyle>() { ListStyle.CUSTOM, ListStyle.NAMED },
                    ItemsToShow = 30,
                    Content = MainActivities?.Select(x => x.ToUI(ll)).ToList()
                }.WithNavKey();
            }

            return null;
        }
        private KUILayoutItem UIReceivers(LocalizationLoader ll, LocalizationApk loc)
        {
            if ((Receivers?.Count() ?? 0) != 0)
            {
                return new KUIList()
                {
                    Name = loc.Receivers,
                    Style = new HashSet<ListStyle>() { ListStyle.CUSTOM, ListStyle.NAMED },
                    ItemsToShow = 30,
                    Content = Receivers?.Select(x => x.ToUI(ll)).ToList()
                }.WithNavKey();
            }

            return null;
        }
        private KUILayoutItem UIServices(LocalizationLoader ll, LocalizationApk loc)
        {
            if ((Services?.Count() ?? 0) != 0)
            {
                return new KUIList()
                {
                    Name = loc.Services,
                    Style = new HashSet<ListStyle>() { ListStyle.CUSTOM, ListStyle.NAMED },
                    ItemsToShow = 30,
                    Content = Services?.Select(x => x.ToUI(ll)).ToList()
                }.WithNavKey();
            }
            return null;
        }
        private KUILayoutItem UIProviders(LocalizationLoader ll, LocalizationApk loc)
        {
            if ((Providers?.Count() ?? 0) != 0)
            {
                return new KUIList()
                {
                    Name = loc.Providers,
                    Style = new HashSet<ListStyle>() { ListStyle.CUSTOM, ListStyle.NAMED },
                    ItemsToShow = 30,
                    Content = Providers?.Select(x => x.ToUI(ll)).ToList()
                }.WithNavKey();
            }

            return null;
        }

        /// <summary>
        /// Gathers activities, receivers, services and providers, puts the application record in
        /// front (it may be null), then keeps only non-null records that have at least one label.
        /// </summary>
        private KUIVal UILocalizedComponents(LocalizationLoader ll, LocalizationApk loc)
        {
            List<KApkCompInfo> labeled = (Activities ?? new List<KApkCompInfo>())
                .Concat(Receivers ?? new List<KApkCompInfo>())
                .Concat(Services ?? new List<KApkCompInfo>())
                .Concat(Providers ?? new List<KApkCompInfo>()).Prepend(Application)
                .Where(x => x?.Labels != null && x.Labels.Count > 0)
                .ToList();

            if (labeled.Count == 0)
            {
                return null;
            }

            // Counts label entries per language key, keeping only the empty key (the default
            // label) and two-character keys; for example a key of length five is dropped and never
            // gets a column.
            Dictionary<string, int> languageCounts = labeled.SelectMany(x => x.Labels)
                .GroupBy(x => x.Key).Where(x => x.Key == "" || x.Key.Length == 2)
                .ToDictionary(x => x.Key, x => x.Count());

            // Orders keys by count descending (the count is negated), then by position in
            // DefaultLangOrder, with unlisted keys given Count + 1 so they sort last, and keeps
            // three. Example: counts {""=5, "en"=5, "ru"=2, "de"=2} give "" the index 5, so the
            // order is "en", "", "ru" and "de" is cut.
            List<string> header = languageCounts.Keys
                .Select(x => (x, -languageCounts[x], Array.IndexOf(DefaultLangOrder, x)))
                .OrderBy(x => x.Item2).ThenBy(x => x.Item3 >= 0 ? x.Item3 : languageCounts.Count + 1)
                .Select(x => x.x)
                .Take(3)
                .ToList();

            // Two fixed columns followed by one per chosen language; the empty key gets the column
            // key "default" and the localized title, and the others are titled with their
            // upper-cased code. Row cell keys must match these column keys.
            KUITableHeaderItem[] cols = new[] { new KUITableHeaderItem("type", loc.ComponentType), new KUITableHeaderItem("name", loc.ComponentName)}
                .Concat(header.Select(x => x == "" ? new KUITableHeaderItem("default", loc.DefaultLang) :
                new KUITableHeaderItem(x, new KUIPrimitive(x.ToUpper(CultureInfo.InvariantCulture))))).ToArray();

            return new KUIList()
            {
                Name = loc.LocalizedComponents,
                Style = new HashSet<ListStyle>() { ListStyle.CUSTOM, ListStyle.NAMED },
                Content = new List<KUIVal>()
                {
                    new KUITable()
                    {
                        // The table shows ten rows before the rest are hidden.
                        ItemsToShow = 10,
                        Style = new HashSet<TableStyle>() {TableStyle.Striped, TableStyle.NORMAL}
                    }.AddColumns(cols)
                    .AddRows(labeled.Select(x =>
                    {
                        if (x.Labels == null)
                        {
                            return null;
                        }
                        KUITableRow row = new KUITableRow
                        {
                            { "type", x.Type.ToString().ToLower(CultureInfo.InvariantCulture) },
                            { "name", CleanupString(x.Name) }
                        };
                        // Adds one cell per chosen language under the same key as its column,
                        // mapping "" to "default"; a component with no label in that language gets
                        // a null cell, so every row has the same set of keys.
                        foreach ((string lang, string label) in header.Select(y => (y == "" ? "default" : y,
                            x.Labels.ContainsKey(y) ? CleanupString(x.Labels[y]) : null)))
                        {
                            row.Add(lang, label);
                        }
                        return row;
                    }).Where(x => x != null).Select(x => x!).ToArray())
                }
            }.WithNavKey();
        }

        private KUILayoutItem UIManifestXml(LocalizationLoader ll, LocalizationApk loc)
        {
            // A null or empty XML string yields no section.
            if ((Xml?.Length ?? 0) != 0)
            {
                return new KUIList()
                {
                    Name = loc.Xml,
                    Style = new HashSet<ListStyle>() { ListStyle.CUSTOM, ListStyle.ITEM },
                    Content = new List<KUIVal>()
                    {
                        new KUICodeBlock()
                        {
                            // The code block uses an item limit of 40 for the manifest text.
                            ItemsToShow = 40,
                            Language = CodeLanguage.Xml,
                            Content = Xml
                        }
                    }
                }.WithNavKey();
            }

            return null;
        }

        /// <summary>
        /// Sections appear in this fixed order: summary, permissions, main activities, the
        /// localized table, the per-type component lists, then the XML. A null Summary or any
        /// builder returning null is removed by the Where.
        /// </summary>
        private KUIVal ToUI(LocalizationLoader ll, LocalizationApk loc)
        {
            return new KUIList()
            {
                Name = loc.Manifest,
                Style = new HashSet<ListStyle>() { ListStyle.CUSTOM },
                Content = new List<KUIVal>() { Summary?.ToUI(ll),
                UIPermissions(ll, loc),
                UIMainActivities(ll, loc),

                UILocalizedComponents(ll, loc),
                UIActivities(ll, loc),
                UIReceivers(ll, loc),
                UIServices(ll, loc),
                UIProviders(ll, loc),

                UIManifestXml(ll, loc)}
                .Where(x => x != null)
                .ToList()
            }.WithNavKey();
        }
        /// <summary>
        /// Entry point: fetches the APK localization strings from the loader and passes both to the
        /// private builder.
        /// </summary>
        public override KUIVal ToUI(LocalizationLoader ll) => ToUI(ll, ll.Load<LocalizationApk>());
    }
}
