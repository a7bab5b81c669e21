/*
 * Loads the rotation preferences, repairs or upgrades them in memory, and writes them back when a
 * migration or normalization should persist. Load reads the file through AtomicJsonFile with a
 * parse check and uses raw key presence to fill gaps. It falls back to CreateDefault when nothing
 * usable was read, then corrects mode, interval and arc against the catalog's live arcs. Save
 * stamps schema version 1 before writing. WallpaperActionResult pairs a success flag with a
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace CrimsonObsidian
{
    internal sealed class RotationSettings
    {
        public int SchemaVersion { get; set; }
        public string Mode { get; set; }
        public string Arc { get; set; }
        public int IntervalMinutes { get; set; }
        public bool PauseWhenSessionUnavailable { get; set; }
        public bool ShowAutomaticFailureNotifications { get; set; }

        internal static RotationSettings CreateDefault()
        {
            return new RotationSettings
            {
                SchemaVersion = 1,
                Mode = "Shuffle",
                Arc = string.Empty,
                IntervalMinutes = 30,
                PauseWhenSessionUnavailable = true,
                ShowAutomaticFailureNotifications = false
            };
        }
    }

    internal static class RotationSettingsStore
    {
        internal static RotationSettings Load(string path, IList<WallpaperSetDefinition> catalog)
        {
            RotationSettings settings = null;
            bool needsSave = false;

            try
            {
                // A .bak file alone is enough to try a read. The validator accepts a candidate
                // text only if it parses to a non-null JSON value, and a parse exception counts as
                // rejection.
                if (File.Exists(path) || File.Exists(path + ".bak"))
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    string existingJson = AtomicJsonFile.ReadAllTextWithRecovery(
                        path,
                        candidateJson =>
                        {
                            try
                            {
                                return serializer.DeserializeObject(candidateJson) != null;
                            }
                            catch
                            {
                                return false;
                            }
                        }
                    );
                    settings = serializer.Deserialize<RotationSettings>(existingJson);
                    // The raw dictionary is needed because the typed object cannot show whether a
                    // key was absent: a missing boolean just reads as false.
                    IDictionary<string, object> json =
                        serializer.DeserializeObject(existingJson) as IDictionary<string, object>;
                    bool hasSchemaVersion = ContainsProperty(json, "SchemaVersion");
                    bool hasPauseSetting = ContainsProperty(
                        json,
                        "PauseWhenSessionUnavailable"
                    );
                    if (!hasPauseSetting && settings != null)
                    {
                        // Existing installs preserve their current Desktop or
                        // RDP behavior without requiring explicit config edits.
                        settings.PauseWhenSessionUnavailable = true;
                        needsSave = true;
                    }
                    if (!hasSchemaVersion || settings == null || settings.SchemaVersion < 1)
                    {
                        // Upgrade requests must remain non-destructive enough to
                        // keep the existing mode, Arc, and cadence settings.
                        needsSave = true;
                    }
                }
            }
            catch
            {
                // A damaged user preference must not break tray startup.
            }

            // Settings are still null here when no file exists or reading failed before
            // deserialization.
            if (settings == null)
            {
                settings = RotationSettings.CreateDefault();
            }

            settings.SchemaVersion = 1;
            // "Mixed" becomes Shuffle, and "shuffle" in other casing is rewritten to exactly
            // "Shuffle". Story and Arc keep their stored casing. Null or unknown values such as
            // "Random" become Shuffle. Each rewrite marks the file for saving.
            if (string.Equals(settings.Mode, "Mixed", StringComparison.OrdinalIgnoreCase))
            {
                settings.Mode = "Shuffle";
                needsSave = true;
            }
            else if (string.Equals(settings.Mode, "Shuffle", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.Equals(settings.Mode, "Shuffle", StringComparison.Ordinal))
                {
                    settings.Mode = "Shuffle";
                    needsSave = true;
                }
            }
            else if (!string.Equals(settings.Mode, "Shuffle", StringComparison.OrdinalIgnoreCase) &&
                     !string.Equals(settings.Mode, "Story", StringComparison.OrdinalIgnoreCase) &&
                     !string.Equals(settings.Mode, "Arc", StringComparison.OrdinalIgnoreCase))
            {
                settings.Mode = "Shuffle";
                needsSave = true;
            }

            // Values outside 5 to 1440 reset to 30; for example, 2 and 2000 both become 30, while
            // 5 and 1440 are kept.
            if (settings.IntervalMinutes < 5 || settings.IntervalMinutes > 1440)
            {
                settings.IntervalMinutes = 30;
            }

            // In Arc mode, a stored arc that is not a live arc (compared ignoring case) is
            // replaced by the first live arc, or by empty when no set is live.
            string[] arcs = WallpaperCatalogStore.LiveArcs(catalog);
            if (string.Equals(settings.Mode, "Arc", StringComparison.OrdinalIgnoreCase) &&
                !arcs.Contains(settings.Arc, StringComparer.OrdinalIgnoreCase))
            {
                settings.Arc = arcs.Length == 0 ? string.Empty : arcs[0];
            }

            // A failed save is swallowed, so the corrected settings are still returned for this
            // session.
            if (needsSave)
            {
                try
                {
                    Save(path, settings);
                }
                catch
                {
                    // Keep startup resilient if the preference file cannot be updated.
                }
            }

            return settings;
        }

        /// <summary>
        /// Sets SchemaVersion to 1 on the caller's object itself before serializing, then hands the
        /// JSON to AtomicJsonFile.WriteAllText.
        /// </summary>
        internal static void Save(string path, RotationSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            settings.SchemaVersion = 1;
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string json = serializer.Serialize(settings);
            AtomicJsonFile.WriteAllText(path, json);
        }

        /// <summary>
        /// Checks for the key ignoring case. A null dictionary, as from a JSON root that is not an
        /// object, counts as absent.
        /// </summary>
        private static bool ContainsProperty(
            IDictionary<string, object> properties,
            string name)
        {
            if (properties == null)
            {
                return false;
            }

            return properties.Keys.Any(key =>
                string.Equals(key, name, StringComparison.OrdinalIgnoreCase)
            );
        }
    }

    /// <summary>
    /// A null message is stored as empty, so readers of Message need no null check.
    /// </summary>
    internal sealed class WallpaperActionResult
    {
        internal readonly bool Succeeded;
        internal readonly string Message;

        internal WallpaperActionResult(bool succeeded, string message)
        {
            Succeeded = succeeded;
            Message = message ?? string.Empty;
        }
    }
}
