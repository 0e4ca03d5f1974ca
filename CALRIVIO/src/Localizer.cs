/*
 * Loads each type's localization strings from JSON files in a Localization folder next to the
 * executing assembly. It also records which types were requested so their strings can be saved
 * together. A file ending ".xx.json" gives language xx, and its keys may use '/' or '.'. Keys are
 * grouped by the text before the first dot, which names the collection. Every collection must give
 * the same set of languages as the first one loaded; with localization ignored, only "en" is
 * recorded and no files are read.
 */
using CALRIVIO.UILayout;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;

public class Localizer : LocalizationLoader
{
    private bool IgnoreLoc;
    private HashSet<string>? Langs;
    private HashSet<Type> UsedTypes = new HashSet<Type>();

    public Localizer(bool ignLoc)
    {
        IgnoreLoc = ignLoc;
    }

    public IEnumerable<string>? LoadedLangs => Langs?.ToList();

    private string? LocalizationDir()
    {
        var asm = Assembly.GetExecutingAssembly();
        if (asm == null || asm.Location == null) return null;
        var p = Path.GetDirectoryName(asm.Location);
        if (p == null) return null;
        p = Path.Combine(p, "Localization");
        if (p == null || !Directory.Exists(p)) return null;
        return p;
    }

    /// <summary>
    /// Returns the text before the first '.', so "Menu.Open" gives "Menu". Null keys and keys
    /// without a dot fall into the "" group.
    /// </summary>
    private string CollectionNameForKey(string? key)
    {
        if(key == null) return "";
        var idx = key.IndexOf('.');
        if(idx < 0) return "";
        return key.Substring(0, idx);
    }

    private IEnumerable<(string Lang, Dictionary<string, Dictionary<string, string>> CompiledMap)> ReadLocaleDir(string locDir)
    {
        var files = Directory.GetFiles(locDir);
        foreach(var fileName in files)
        {
            if(!fileName.EndsWith(".json")) continue;
            // Points at the dot before a two-letter code: for "ui.de.json", start indexes the '.'
            // before "de". Names without that dot are skipped.
            var start = fileName.Length - ".json".Length - 3;
            if(start < 0 || fileName[start] != '.') continue;
            var lang = fileName.Substring(start + 1, 2);
            var data = File.ReadAllText(fileName).Trim();
            // Empty files are skipped. Content that parses but is not a JSON object, such as an
            // array, throws.
            if(data == "") continue;
            var obj = JsonConvert.DeserializeObject(data) as JObject;
            if(obj == null) throw new InvalidDataException($"Localization '{fileName}' is not json object");
            // JSON null values are kept as null entries. Two keys that become equal after '/' is
            // replaced by '.' make ToDictionary throw.
            var allItems = obj
                .Properties()
                .Select(x => (Name: x.Name.Replace("/", "."), x.Value == null || x.Value.Type == JTokenType.Null ? null : x.Value.ToString()))
                .GroupBy(x => CollectionNameForKey(x.Name))
                .ToDictionary(x => x.Key, x => x.ToDictionary(y => y.Name, y => y.Item2));
            yield return (lang, allItems!);
        }
    }

    private IEnumerable<(string Lang, Dictionary<string, string> Dict)>
        ReadAndUnionLocaleDir(string locDir, string collectionName)
    {
        // Merges every file of one language for the given collection. The same key in two files of
        // one language throws. A language whose files lack the collection still appears, with an
        // empty dictionary.
        return ReadLocaleDir(locDir)
            // dict by locale name
            .GroupBy(x => x.Lang)
            .ToDictionary(x => x.Key,
                // union all dictionaries by key
                x => x.SelectMany(y => y.CompiledMap.ContainsKey(collectionName) ? y.CompiledMap[collectionName] : new Dictionary<string, string>())
                        .ToDictionary(y => y.Key, y => y.Value)
                // extract only actual locale, not files names
            ).Select(x => (x.Key, x.Value));
    }

    public void ResetUsage() => UsedTypes = new HashSet<Type>();

    public override LocalizationCollection Load(Type type)
    {
        var r = base.Load(type);
        UsedTypes.Add(type);
        return r;
    }

    protected override LocalizationCollection Load(LocalizationCollection collection)
    {
        // Collections without a name are returned without Prepare, Lock or the language check.
        if(collection.Name == null) return collection;
        collection.Prepare();
        var langSet = new HashSet<string>();

        if(IgnoreLoc)
        {
            langSet = ["en"];
        }
        else
        {
            // add localizations
            var locPath = LocalizationDir()
                ?? throw new FileNotFoundException("Localization folder not found");
            var locale = ReadAndUnionLocaleDir(locPath, collection.Name);
            foreach (var kvp in locale)
            {
                if (kvp.Dict == null)
                    throw new InvalidDataException($"Locale for {collection.Name} is invalid");
                langSet.Add(kvp.Lang);
                collection.Load(kvp.Lang, kvp.Dict);
            }
        }

        collection.Lock();

        // The first loaded collection sets the expected languages, and later ones must match it
        // exactly in both directions.
        if (Langs == null) Langs = langSet;
        else
        {
            if(Langs.Any(x => !langSet.Contains(x)) || langSet.Any(x => !Langs.Contains(x)))
                throw new InvalidDataException($"Locale for {collection.Name} has different set of languages than previously loaded");
        }

        return collection;
    }

    public void SaveAllToStream(string lang, Stream file, bool indent)
    {
        // Merges one language's entries from the cached collection of every used type; a key found
        // in two collections throws. Disposing the writer also closes the given stream.
        var all = UsedTypes
            .Select(x => Cache[x])
            .SelectMany(x => x.GetMap(lang))
            .ToDictionary(x => x.Key, x => x.Value);
        using var writer = new StreamWriter(file);
        new JsonSerializer { Formatting = indent ? Formatting.Indented : Formatting.None }.Serialize(writer, all);
    }
}
