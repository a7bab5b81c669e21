/*
 * Decides whether recorded wallpaper history still describes a setup that can be restored, giving
 * only a yes or no. HasRestorableHistory reads the history file, or the older rotation state file
 * when the history file is absent. It rejects a wrong schema or more than MaximumHistoryEntries
 * entries, then lets ContainsRestorableEntry scan the entries from last to first.
 * IsRestorableEntry works out one set ID per entry and confirms it against the loaded catalog. It
 * then checks each fixed hardware requirement for a matching assignment and an image file that
 * exists on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace CrimsonObsidian
{
    internal sealed class WallpaperHistoryDocument
    {
        public int SchemaVersion { get; set; }
        public WallpaperHistoryEntry[] Entries { get; set; }
    }

    /// <summary>
    /// Only the History array of the older state file is read, and that file has no schema version
    /// to check.
    /// </summary>
    internal sealed class WallpaperLegacyState
    {
        public WallpaperHistoryEntry[] History { get; set; }
    }

    /// <summary>
    /// Assignments is keyed by hardware ID. Each value names the set, the image filename and a
    /// combined key, and all three must agree with each other.
    /// </summary>
    internal sealed class WallpaperHistoryEntry
    {
        public string Mode { get; set; }
        public string CurrentSet { get; set; }
        public Dictionary<string, WallpaperHistoryAssignment> Assignments { get; set; }
    }

    internal sealed class WallpaperHistoryAssignment
    {
        public string Key { get; set; }
        public string Set { get; set; }
        public string Filename { get; set; }
    }

    internal static class WallpaperHistoryStore
    {
        /// <summary>
        /// Pairs a hardware ID with the one image filename that history must assign to it.
        /// </summary>
        private sealed class WallpaperHistoryRequirement
        {
            internal readonly string HardwareId;
            internal readonly string Filename;

            internal WallpaperHistoryRequirement(string hardwareId, string filename)
            {
                HardwareId = hardwareId;
                Filename = filename;
            }
        }

        // This schema version belongs to Assistant history, not to
        // Rotate-CrimsonObsidianWallpapers.ps1. Changing the rotation engine's local schema
        // must never change the supported history contract.
        private const int SupportedSchemaVersion = 1;
        /// <summary>
        /// A document with more entries than this is rejected outright rather than cut down.
        /// </summary>
        private const int MaximumHistoryEntries = 20;
        /// <summary>
        /// Order matters here: IsRestorableEntry copies assignments into a parallel array by this
        /// index and checks them against the same index later.
        /// </summary>
        private static readonly WallpaperHistoryRequirement[] Requirements =
            new[]
            {
                new WallpaperHistoryRequirement(
                    "SAM7089",
                    "DISPLAY1-primary-SAM7089-2560x1440.png"
                ),
                new WallpaperHistoryRequirement(
                    "ACR03F0",
                    "DISPLAY2-lower-left-ACR03F0-2560x1440.png"
                ),
                new WallpaperHistoryRequirement(
                    "BVT623C",
                    "DISPLAY3-upper-left-BVT623C-2560x1440.png"
                ),
                new WallpaperHistoryRequirement(
                    "SAM711A",
                    "DISPLAY4-upper-right-SAM711A-3440x1440.png"
                )
            };

        /// <summary>
        /// Any exception, such as an unreadable file or malformed JSON, is caught and gives false.
        /// </summary>
        internal static bool HasRestorableHistory(
            string setsRoot,
            string historyPath,
            string rotationStatePath,
            IList<WallpaperSetDefinition> catalog)
        {
            try
            {
                if (catalog == null)
                {
                    return false;
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // When the history file exists it decides alone. A bad schema or oversized list
                // returns false without falling back to the legacy state.
                if (File.Exists(historyPath))
                {
                    WallpaperHistoryDocument document = serializer.Deserialize<WallpaperHistoryDocument>(
                        File.ReadAllText(historyPath)
                    );
                    if (document == null ||
                        document.SchemaVersion != SupportedSchemaVersion ||
                        !IsBounded(document.Entries))
                    {
                        return false;
                    }

                    return ContainsRestorableEntry(document.Entries, setsRoot, catalog);
                }

                // State written by releases before the Assistant history file
                // remains readable only as a compatibility fallback.
                if (!File.Exists(rotationStatePath))
                {
                    return false;
                }

                // Legacy state has no schema version, so only the null check and the entry bound
                // apply.
                WallpaperLegacyState legacyState = serializer.Deserialize<WallpaperLegacyState>(
                    File.ReadAllText(rotationStatePath)
                );
                if (legacyState == null || !IsBounded(legacyState.History))
                {
                    return false;
                }

                return ContainsRestorableEntry(legacyState.History, setsRoot, catalog);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A null array fails the check. An empty array passes but then finds nothing to restore.
        /// </summary>
        private static bool IsBounded(WallpaperHistoryEntry[] entries)
        {
            return entries != null && entries.Length <= MaximumHistoryEntries;
        }

        private static bool ContainsRestorableEntry(
            WallpaperHistoryEntry[] entries,
            string setsRoot,
            IList<WallpaperSetDefinition> catalog)
        {
            // Walks from the last entry backwards and stops at the first restorable one, so one
            // good entry anywhere is enough.
            for (int index = entries.Length - 1; index >= 0; index--)
            {
                if (IsRestorableEntry(entries[index], setsRoot, catalog))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsRestorableEntry(
            WallpaperHistoryEntry entry,
            string setsRoot,
            IList<WallpaperSetDefinition> catalog)
        {
            // The count must equal the number of requirements. Together with the lookups below,
            // this means the dictionary holds exactly the required hardware IDs and nothing else.
            if (entry == null ||
                entry.Assignments == null ||
                entry.Assignments.Count != Requirements.Length)
            {
                return false;
            }

            // Every assignment must correspond exactly once to the fixed
            // setup hardware contract, even when a set ID is top-level.
            WallpaperHistoryAssignment[] assignments =
                new WallpaperHistoryAssignment[Requirements.Length];
            for (int index = 0; index < Requirements.Length; index++)
            {
                if (!entry.Assignments.TryGetValue(
                        Requirements[index].HardwareId,
                        out assignments[index]
                    ) ||
                    assignments[index] == null)
                {
                    return false;
                }
            }

            // Null or whitespace CurrentSet and Mode both become empty after trimming.
            string topLevelSetId = (entry.CurrentSet ?? string.Empty).Trim();
            string mode = (entry.Mode ?? string.Empty).Trim();
            bool mixed = string.Equals(
                    mode,
                    "Mixed",
                    StringComparison.OrdinalIgnoreCase
                ) ||
                string.Equals(
                    mode,
                    "random-aspect-pools",
                    StringComparison.OrdinalIgnoreCase
                );

            // With no top-level set, only Mixed or random-aspect-pools entries qualify, and every
            // assignment must name the same set. For example, four assignments all naming
            // "set-dusk" resolve to "set-dusk", while a single "set-dawn" among them returns
            // false.
            if (topLevelSetId.Length == 0)
            {
                if (!mixed)
                {
                    return false;
                }

                for (int assignmentIndex = 0; assignmentIndex < assignments.Length; assignmentIndex++)
                {
                    string assignedSetId =
                        (assignments[assignmentIndex].Set ?? string.Empty).Trim();
                    if (assignedSetId.Length == 0)
                    {
                        return false;
                    }
                    if (topLevelSetId.Length == 0)
                    {
                        topLevelSetId = assignedSetId;
                    }
                    else if (!string.Equals(topLevelSetId, assignedSetId, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
            }

            if (topLevelSetId.Length == 0)
            {
                return false;
            }

            // Recorded history is advisory; rediscover the current installed
            // set before using it to label Previous setup as restorable.
            WallpaperSetDefinition catalogEntry = WallpaperCatalogStore.Find(catalog, topLevelSetId);
            // Live and review sets are accepted; an unknown or archived ID is not restorable.
            if (catalogEntry == null || catalogEntry.IsArchived)
            {
                return false;
            }

            // The directory uses the catalog's spelling of the ID, which may differ in case from
            // the recorded one.
            string setDirectory = Path.Combine(setsRoot, catalogEntry.Id);
            if (!Directory.Exists(setDirectory))
            {
                return false;
            }

            // For each requirement, the assignment must name the resolved set and use the required
            // filename. Its key must be the set ID, a slash and that filename, for example
            // "set-dusk/" followed by the required name. The file must also exist in the set
            // directory.
            for (int index = 0; index < Requirements.Length; index++)
            {
                WallpaperHistoryAssignment item = assignments[index];
                WallpaperHistoryRequirement requirement = Requirements[index];
                if (!string.Equals(
                        (item.Set ?? string.Empty).Trim(),
                        topLevelSetId,
                        StringComparison.OrdinalIgnoreCase
                    ))
                {
                    return false;
                }
                if (!string.Equals(
                        item.Filename,
                        requirement.Filename,
                        StringComparison.OrdinalIgnoreCase
                    ))
                {
                    return false;
                }

                string expectedKey = topLevelSetId + "/" + requirement.Filename;
                if (!string.Equals(item.Key, expectedKey, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                if (!File.Exists(Path.Combine(setDirectory, requirement.Filename)))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
