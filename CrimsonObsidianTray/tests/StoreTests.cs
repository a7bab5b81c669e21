/*
 * Unit tests for the file-backed stores: the wallpaper catalog, rotation settings, the history
 * check, display mapping and plain-text preference lists. Each test writes its input into a fresh
 * temporary folder made by Catalog and builds JSON by string concatenation through Set and Entry.
 * It then checks what the stores load, rewrite or reject. No Sandbox is used, so these tests touch
 * neither the built package nor the WinForms loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CrimsonObsidian.Tests
{
    public class StoreTests
    {
        /// <summary>
        /// Makes a uniquely named temp folder holding catalog.json with schema version 1 and the
        /// given comma-joined set objects. An empty argument gives an empty Sets array; the
        /// settings and preference tests call it that way just to get a scratch folder.
        /// </summary>
        static string Catalog(string sets)
        {
            string root = Path.Combine(Path.GetTempPath(), "crimson-catalog-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "catalog.json"), "{\"SchemaVersion\":1,\"Sets\":[" + sets + "]}");
            return root;
        }

        /// <summary>
        /// Builds one set object as JSON text. storyBeat is inserted as is, so callers pass a
        /// quoted JSON string, and null leaves StoryBeat out entirely. For example, Set("set-a", 1)
        /// gives a live Gate set with sequence 1, enabled by default, with the beat "A beat.".
        /// </summary>
        static string Set(string id, int sequence, string status = "live", string arc = "Gate", bool defaultEnabled = true, string storyBeat = "\"A beat.\"")
        {
            return "{\"Id\":\"" + id + "\",\"Title\":\"T " + id + "\",\"Arc\":\"" + arc + "\",\"Sequence\":" + sequence + ",\"Status\":\"" + status + "\",\"DefaultEnabled\":" + (defaultEnabled ? "true" : "false") + (storyBeat == null ? "" : ",\"StoryBeat\":" + storyBeat) + "}";
        }

        [Fact]
        public void CatalogLoadsInSequenceOrderWithLegacyStoryBeatAndStatusFlags()
        {
            // The sets arrive out of order, with statuses Review and ARCHIVED, so loading is
            // expected to sort by Sequence and read status without regard to case. set-a has no
            // StoryBeat and gets the legacy placeholder text.
            IList<WallpaperSetDefinition> sets = WallpaperCatalogStore.Load(Catalog(Set("set-b", 2, "Review", "Furnace", false) + "," + Set("set-a", 1, storyBeat: null) + "," + Set("set-c", 3, "ARCHIVED", defaultEnabled: false)));
            Assert.Equal(new[] { "set-a", "set-b", "set-c" }, sets.Select(set => set.Id));
            Assert.Equal("Story details are not available for this legacy catalog entry.", sets[0].StoryBeat);
            Assert.True(sets[0].IsLive);
            Assert.True(sets[1].IsReview);
            Assert.True(sets[2].IsArchived);
            // Only set-a is live, so Gate is the only live arc even though set-b is in Furnace.
            // FriendlyName finds set-b from SET-B regardless of case.
            Assert.Equal(new[] { "Gate" }, WallpaperCatalogStore.LiveArcs(sets));
            Assert.Equal("T set-b", WallpaperCatalogStore.FriendlyName(sets, "SET-B"));
        }

        [Theory]
        [InlineData("duplicate ID")]
        [InlineData("sequence")]
        [InlineData("status is invalid")]
        [InlineData("enabled by default")]
        [InlineData("story beat")]
        public void CatalogRejectsBrokenRules(string expected)
        {
            // Each case breaks exactly one rule: IDs that differ only in case count as duplicates,
            // two sets share sequence 1, draft is not an accepted status, a review set is enabled
            // by default, and a story beat is only a space. The draft case turns DefaultEnabled
            // off so that only the status rule fails.
            string sets =
                expected == "duplicate ID" ? Set("set-a", 1) + "," + Set("set-A", 2) :
                expected == "sequence" ? Set("set-a", 1) + "," + Set("set-b", 1) :
                expected == "status is invalid" ? Set("set-a", 1, "draft", defaultEnabled: false) :
                expected == "enabled by default" ? Set("set-a", 1, "review") :
                Set("set-a", 1, storyBeat: "\" \"");
            InvalidDataException error = Assert.Throws<InvalidDataException>(() => WallpaperCatalogStore.Load(Catalog(sets)));
            Assert.Contains(expected, error.Message);
        }

        /// <summary>
        /// Two live sets in different arcs, Gate for set-a and Furnace for set-b, against which the
        /// settings tests check the chosen arc.
        /// </summary>
        static IList<WallpaperSetDefinition> TwoArcs()
        {
            return WallpaperCatalogStore.Load(Catalog(Set("set-a", 1, arc: "Gate") + "," + Set("set-b", 2, arc: "Furnace")));
        }

        [Fact]
        public void SettingsMigrateLegacyValuesAndSaveWithBackup()
        {
            string path = Path.Combine(Catalog(""), "rotation-settings.json");
            // A legacy file without SchemaVersion: Mixed is expected to become Shuffle and the
            // 2-minute interval to become 30, while the explicit false pause flag survives.
            // Loading also rewrites the file as version 1 and keeps a .bak copy.
            File.WriteAllText(path, "{\"Mode\":\"Mixed\",\"IntervalMinutes\":2,\"PauseWhenSessionUnavailable\":false}");
            RotationSettings settings = RotationSettingsStore.Load(path, TwoArcs());
            Assert.Equal("Shuffle", settings.Mode);
            Assert.Equal(30, settings.IntervalMinutes);
            Assert.False(settings.PauseWhenSessionUnavailable);
            Assert.Contains("\"SchemaVersion\":1", File.ReadAllText(path));
            Assert.True(File.Exists(path + ".bak"));

            // The unknown arc Gone is expected to fall back to Gate, the missing pause flag to
            // default to true, and 60 minutes to be kept.
            File.WriteAllText(path, "{\"SchemaVersion\":1,\"Mode\":\"arc\",\"Arc\":\"Gone\",\"IntervalMinutes\":60}");
            settings = RotationSettingsStore.Load(path, TwoArcs());
            Assert.True(settings.PauseWhenSessionUnavailable);
            Assert.Equal("Gate", settings.Arc);
            Assert.Equal(60, settings.IntervalMinutes);
        }

        [Fact]
        public void SettingsRecoverFromBackupWhenTheFileIsDamagedOrMissing()
        {
            string path = Path.Combine(Catalog(""), "rotation-settings.json");
            // The backup is expected to serve both when the main file is unreadable and when it is
            // missing. Once the backup is damaged too, defaults apply, with Shuffle as the mode.
            File.WriteAllText(path + ".bak", "{\"SchemaVersion\":1,\"Mode\":\"Story\",\"IntervalMinutes\":120,\"PauseWhenSessionUnavailable\":true}");
            File.WriteAllText(path, "{ damaged");
            Assert.Equal("Story", RotationSettingsStore.Load(path, TwoArcs()).Mode);
            File.Delete(path);
            Assert.Equal(120, RotationSettingsStore.Load(path, TwoArcs()).IntervalMinutes);
            File.WriteAllText(path + ".bak", "also damaged");
            Assert.Equal("Shuffle", RotationSettingsStore.Load(path, TwoArcs()).Mode);
        }

        /// <summary>
        /// Panel IDs paired with the image file names each set holds, in the order Entry takes
        /// them.
        /// </summary>
        static readonly string[][] Panels =
        {
            new[] { "SAM7089", "DISPLAY1-primary-SAM7089-2560x1440.png" },
            new[] { "ACR03F0", "DISPLAY2-lower-left-ACR03F0-2560x1440.png" },
            new[] { "BVT623C", "DISPLAY3-upper-left-BVT623C-2560x1440.png" },
            new[] { "SAM711A", "DISPLAY4-upper-right-SAM711A-3440x1440.png" }
        };

        /// <summary>
        /// One history entry as JSON. CurrentSet is set itself unless topLevel is given, and
        /// Assignments maps the first panels panel IDs to that set's images, each keyed
        /// "set/filename".
        /// </summary>
        static string Entry(string set, string mode = "Story", string topLevel = null, int panels = 4)
        {
            return "{\"Mode\":\"" + mode + "\",\"CurrentSet\":\"" + (topLevel ?? set) + "\",\"Assignments\":{" + string.Join(",", Panels.Take(panels).Select(p => "\"" + p[0] + "\":{\"Key\":\"" + set + "/" + p[1] + "\",\"Set\":\"" + set + "\",\"Filename\":\"" + p[1] + "\"}").ToArray()) + "}}";
        }

        [Fact]
        public void HistoryIsRestorableOnlyForCompleteLiveEntries()
        {
            // set-a is live and set-z archived. Both get empty files for all four images, so only
            // the history content decides the answer.
            string root = Catalog(Set("set-a", 1) + "," + Set("set-z", 2, "archived", defaultEnabled: false));
            IList<WallpaperSetDefinition> catalog = WallpaperCatalogStore.Load(root);
            foreach (string set in new[] { "set-a", "set-z" })
            {
                Directory.CreateDirectory(Path.Combine(root, set));
                foreach (string[] panel in Panels) File.WriteAllText(Path.Combine(root, set, panel[1]), "");
            }
            string history = Path.Combine(root, "history.json"), state = Path.Combine(root, "state.json");
            // Rewrites the history file with the given entries, then asks whether it has anything
            // restorable.
            Func<string, bool> restorable = entries =>
            {
                File.WriteAllText(history, "{\"SchemaVersion\":1,\"Entries\":[" + entries + "]}");
                return WallpaperHistoryStore.HasRestorableHistory(root, history, state, catalog);
            };
            // The list with set-z before set-a passes on its set-a entry. An empty CurrentSet is
            // accepted in Mixed mode but not in Story mode. An archived-only entry, a three-panel
            // entry and 21 copies of an otherwise good entry are all refused.
            Assert.True(restorable(Entry("set-z") + "," + Entry("set-a")));
            Assert.True(restorable(Entry("set-a", "Mixed", "")));
            Assert.False(restorable(Entry("set-a", "Story", "")));
            Assert.False(restorable(Entry("set-z")));
            Assert.False(restorable(Entry("set-a", panels: 3)));
            Assert.False(restorable(string.Join(",", Enumerable.Repeat(Entry("set-a"), 21).ToArray())));
            // Once one of set-a's images is gone, the same single entry is no longer restorable.
            File.Delete(Path.Combine(root, "set-a", Panels[3][1]));
            Assert.False(restorable(Entry("set-a")));

            // With the history file deleted, the only entry is the archived one in the state
            // file's History array, and the answer must still be false.
            File.Delete(history);
            File.WriteAllText(state, "{\"History\":[" + Entry("set-z") + "]}");
            Assert.False(WallpaperHistoryStore.HasRestorableHistory(root, history, state, catalog));
        }

        static DisplayTarget Target(string path, int left, int top, int width)
        {
            // A 1440-pixel-high target whose label is its path, with its left edge, top edge and
            // width given in desktop coordinates.
            return new DisplayTarget { Path = path, Label = path, Bounds = new Rectangle(left, top, width, 1440) };
        }

        [Fact]
        public void DisplayMappingSuggestsByIdThenPrimaryUltrawideAndLowestAndValidates()
        {
            // Expected: origin, at 0,0, is suggested for SAM7089; the target whose path holds
            // ACR03F0 gets that role by its ID; the 3440-wide target gets SAM711A; and lower, at
            // -2560,0, gets BVT623C. ORIGIN differs from origin only in case.
            DisplayMappingDocument document = DisplayMappingStore.Suggest(new List<DisplayTarget>
            {
                Target("wide", 2560, -1440, 3440),
                Target("upper", 0, -1440, 2560),
                Target("lower", -2560, 0, 2560),
                Target("origin", 0, 0, 2560),
                Target(@"\\?\DISPLAY#ACR03F0#1", 6000, 0, 2560),
                Target("ORIGIN", 9000, 0, 2560)
            });
            Assert.Equal("origin", document.Roles["SAM7089"]);
            Assert.Equal(@"\\?\DISPLAY#ACR03F0#1", document.Roles["ACR03F0"]);
            Assert.Equal("lower", document.Roles["BVT623C"]);
            Assert.Equal("wide", document.Roles["SAM711A"]);

            // Only origin and wide count as connected. The helper returns "ok" or the validation
            // message for a mapping of all four roles, where an empty string leaves a role
            // unassigned.
            string[] connected = { "origin", "wide" };
            Func<string, string, string, string, string> validate = (a, b, c, d) =>
            {
                var roles = new Dictionary<string, string> { { "SAM7089", a }, { "ACR03F0", b }, { "BVT623C", c }, { "SAM711A", d } };
                try { DisplayMappingStore.Validate(new DisplayMappingDocument { SchemaVersion = 1, Roles = roles }, connected); return "ok"; }
                catch (InvalidDataException error) { return error.Message; }
            };
            // WIDE is accepted for wide, and ORIGIN clashes with origin as the same display. A
            // name that is not connected, an all-empty mapping and a mapping missing three roles
            // are refused.
            Assert.Equal("ok", validate("origin", "", "", "WIDE"));
            Assert.Contains("disconnected", validate("origin", "gone", "", ""));
            Assert.Contains("different display", validate("origin", "ORIGIN", "", ""));
            Assert.Contains("at least one", validate("", "", "", ""));
            Assert.Throws<InvalidDataException>(() => DisplayMappingStore.Validate(new DisplayMappingDocument { SchemaVersion = 1, Roles = new Dictionary<string, string> { { "SAM7089", "origin" } } }, connected));
        }

        [Fact]
        public void PreferenceFileReadsTrimmedCaseInsensitiveAndRefusesWhileLocked()
        {
            string path = Path.Combine(Catalog(""), "list.txt");
            // The comment, the blank line and the surrounding spaces are dropped, and SET-A
            // repeats set-a, so two values remain. Removing Set-B works regardless of case, and
            // the file is rewritten as the one value followed by the platform newline.
            File.WriteAllText(path, "# comment\n  set-a  \n\nSET-A\nset-b\n");
            Assert.Equal(2, PreferenceFile.Read(path).Count);
            PreferenceFile.Update(path, values => values.Remove("Set-B"), "crimson-test-" + Guid.NewGuid().ToString("N"));
            Assert.Equal("set-a" + Environment.NewLine, File.ReadAllText(path));

            // A second thread holds the named mutex until it is told to let go. Meanwhile Update
            // with that name must throw IOException instead of waiting, and the file keeps its
            // single value. The release happens on the thread that took the mutex, as Mutex
            // requires.
            string mutexName = "crimson-test-" + Guid.NewGuid().ToString("N");
            using (var held = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                var holder = new Thread(() => { using (var mutex = new Mutex(true, mutexName)) { held.Set(); release.Wait(); mutex.ReleaseMutex(); } });
                holder.Start();
                held.Wait();
                Assert.Throws<IOException>(() => PreferenceFile.Update(path, values => values.Clear(), mutexName));
                release.Set();
                holder.Join();
            }
            Assert.Single(PreferenceFile.Read(path));
        }
    }
}
