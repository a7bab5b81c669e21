/*
 * Loads and checks the wallpaper catalog stored as catalog.json under the sets root, then offers
 * lookups over the loaded list. Load parses the same JSON twice. The first pass reads it into
 * loose dictionaries and arrays so a missing StoryBeat key can be told apart from one with a bad
 * value. The second reads typed definitions, which are checked entry by entry, and the first
 * problem throws InvalidDataException. The returned list is sorted by Sequence, and Find,
 * FriendlyName and LiveArcs search that list, as do the history and settings stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CrimsonObsidian
{
    /// <summary>
    /// Status is free text, and the three Is properties compare it ignoring case, so "LIVE" counts
    /// as live while any other word matches none of them, which Load rejects.
    /// </summary>
    internal sealed class WallpaperSetDefinition
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Arc { get; set; }
        public string StoryBeat { get; set; }
        public int Sequence { get; set; }
        public string Status { get; set; }
        public bool DefaultEnabled { get; set; }
        internal bool IsLive { get { return string.Equals(Status, "live", StringComparison.OrdinalIgnoreCase); } }
        internal bool IsReview { get { return string.Equals(Status, "review", StringComparison.OrdinalIgnoreCase); } }
        internal bool IsArchived { get { return string.Equals(Status, "archived", StringComparison.OrdinalIgnoreCase); } }
    }

    internal sealed class WallpaperCatalogDocument
    {
        public int SchemaVersion { get; set; }
        public WallpaperSetDefinition[] Sets { get; set; }
    }

    internal static class WallpaperCatalogStore
    {
        /// <summary>
        /// An ID must start with "set-" and then a letter or digit, followed only by letters,
        /// digits, dots, underscores or hyphens. For example, "set-a.1" matches, while "set-" and
        /// "set-/x" do not. The history store later uses the ID as a directory name under the sets
        /// root.
        /// </summary>
        private static readonly Regex SafeSetId = new Regex(
            "^set-[A-Za-z0-9][A-Za-z0-9._-]*$",
            RegexOptions.CultureInvariant
        );

        /// <summary>
        /// Stored for entries whose JSON object has no StoryBeat key at all, so older catalogs
        /// still pass the nonblank metadata check below.
        /// </summary>
        private const string LegacyStoryBeatFallback = "Story details are not available for this legacy catalog entry.";

        internal static IList<WallpaperSetDefinition> Load(string setsRoot)
        {
            string catalogPath = Path.Combine(setsRoot, "catalog.json");
            if (!File.Exists(catalogPath))
            {
                throw new InvalidDataException("Wallpaper catalog is missing: " + catalogPath);
            }

            string json = File.ReadAllText(catalogPath);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            IDictionary<string, object> rawDocument =
                serializer.DeserializeObject(json) as IDictionary<string, object>;
            object rawSets;
            // This is the raw view of the Sets array. It is null when the root is not an object,
            // when no key matches "Sets" ignoring case, or when the value is not an array, and
            // then the schema check below fails.
            object[] rawSetEntries = rawDocument == null ||
                !TryGetRawProperty(rawDocument, "Sets", out rawSets)
                ? null
                : rawSets as object[];
            WallpaperCatalogDocument document =
                serializer.Deserialize<WallpaperCatalogDocument>(json);
            // Requiring both arrays to have equal length keeps rawSetEntries[index] aligned with
            // document.Sets[index] in the loop.
            if (document == null ||
                document.SchemaVersion != 1 ||
                document.Sets == null ||
                rawSetEntries == null ||
                rawSetEntries.Length != document.Sets.Length)
            {
                throw new InvalidDataException("Wallpaper catalog schema is not supported.");
            }

            // IDs must be unique ignoring case, so "set-Dusk" after "set-dusk" is a duplicate.
            // Sequences must be unique and at least 1.
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<int> sequences = new HashSet<int>();
            for (int index = 0; index < document.Sets.Length; index++)
            {
                WallpaperSetDefinition item = document.Sets[index];
                if (item == null || string.IsNullOrWhiteSpace(item.Id) || !SafeSetId.IsMatch(item.Id))
                {
                    throw new InvalidDataException("Wallpaper catalog contains an invalid set ID.");
                }

                IDictionary<string, object> rawSet =
                    rawSetEntries[index] as IDictionary<string, object>;
                if (rawSet == null)
                {
                    throw new InvalidDataException(
                        "Wallpaper catalog contains an invalid entry for " + item.Id + "."
                    );
                }

                // A missing key gets the fallback text. A key that is present but null, not a
                // string or only whitespace is rejected, a difference the typed copy alone cannot
                // show.
                object rawStoryBeat;
                if (!TryGetRawProperty(rawSet, "StoryBeat", out rawStoryBeat))
                {
                    item.StoryBeat = LegacyStoryBeatFallback;
                }
                else if (!(rawStoryBeat is string) ||
                    string.IsNullOrWhiteSpace((string)rawStoryBeat))
                {
                    throw new InvalidDataException(
                        "Wallpaper catalog story beat must be a nonblank string for " + item.Id + "."
                    );
                }
                else
                {
                    item.StoryBeat = (string)rawStoryBeat;
                }

                if (!ids.Add(item.Id))
                {
                    throw new InvalidDataException("Wallpaper catalog contains duplicate ID: " + item.Id);
                }
                if (item.Sequence < 1 || !sequences.Add(item.Sequence))
                {
                    throw new InvalidDataException("Wallpaper catalog contains an invalid or duplicate sequence for " + item.Id + ".");
                }
                if (string.IsNullOrWhiteSpace(item.Title) ||
                    string.IsNullOrWhiteSpace(item.Arc) ||
                    string.IsNullOrWhiteSpace(item.StoryBeat))
                {
                    throw new InvalidDataException("Wallpaper catalog metadata is incomplete for " + item.Id + ".");
                }
                if (!item.IsLive && !item.IsReview && !item.IsArchived)
                {
                    throw new InvalidDataException("Wallpaper catalog status is invalid for " + item.Id + ".");
                }
                // A review or archived set marked DefaultEnabled is rejected, so only live sets
                // can be enabled by default.
                if (!item.IsLive && item.DefaultEnabled)
                {
                    throw new InvalidDataException("Only live wallpaper sets may be enabled by default: " + item.Id);
                }
            }

            // The result follows Sequence, not file order: entries with sequences 3, 1, 2 come
            // back as 1, 2, 3.
            return document.Sets.OrderBy(item => item.Sequence).ToList();
        }

        /// <summary>
        /// Scans the keys in turn and returns the first that equals name ignoring case. A null
        /// dictionary or no match gives false with value null.
        /// </summary>
        private static bool TryGetRawProperty(
            IDictionary<string, object> properties,
            string name,
            out object value)
        {
            value = null;
            if (properties == null)
            {
                return false;
            }

            foreach (KeyValuePair<string, object> property in properties)
            {
                if (!string.Equals(property.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                value = property.Value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first entry whose Id equals id ignoring case, or null; the history check
        /// treats null as an unknown set.
        /// </summary>
        internal static WallpaperSetDefinition Find(IList<WallpaperSetDefinition> catalog, string id)
        {
            return catalog.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Falls back to the raw id, so an ID missing from the catalog still shows as text instead
        /// of an empty label.
        /// </summary>
        internal static string FriendlyName(IList<WallpaperSetDefinition> catalog, string id)
        {
            WallpaperSetDefinition entry = Find(catalog, id);
            return entry == null ? id : entry.Title;
        }

        /// <summary>
        /// Returns the Arc names of live sets only, with duplicates that differ only in case
        /// collapsed. Settings Load uses element 0 as its fallback Arc.
        /// </summary>
        internal static string[] LiveArcs(IList<WallpaperSetDefinition> catalog)
        {
            return catalog.Where(item => item.IsLive)
                .Select(item => item.Arc)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
