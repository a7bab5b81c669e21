/*
 * Drives the wallpaper library and its companion windows through real controls, found by their
 * text or AccessibleName, against a Sandbox whose State and Sets folders are handed to the forms.
 * Open builds the library with stub callbacks that record applied set ids and count settings
 * changes, and waits for the first load before each test acts. The assertions pin the summary
 * counts, the card labels for invalid, archived and excluded sets, and the preference files
 * written under the state folder. They also pin detail-window navigation, image scaling and the
 * saved display mapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CrimsonObsidian.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Ids passed to the apply callback, in call order; the detail test reads it.
        /// </summary>
        readonly List<string> applied = new List<string>();
        /// <summary>
        /// Counts calls to the library's settings-changed callback, which the tray wires to
        /// ReloadSettings.
        /// </summary>
        int settingsChanges;

        /// <summary>
        /// The apply stub succeeds at once with "Applied &lt;id&gt;."; the previous stub succeeds
        /// with empty text; next and pause are null. The form also receives a name made unique per
        /// run from a new GUID. The wait condition requires the summary to mention "shown" and
        /// Refresh to be enabled.
        /// </summary>
        WallpaperLibraryForm Open(Sandbox sandbox)
        {
            sandbox.Install();
            var library = new WallpaperLibraryForm(
                (id, completed) => { applied.Add(id); completed(new WallpaperActionResult(true, "Applied " + id + ".")); },
                completed => completed(new WallpaperActionResult(true, "")),
                () => settingsChanges++, null, null, sandbox.State, sandbox.Sets, "crimson-test-" + Guid.NewGuid().ToString("N"));
            library.Show();
            Ui.PumpUntil(() => Summary(library).Contains("shown") && Ui.Find<Button>(library, "Refresh").Enabled);
            return library;
        }

        /// <summary>
        /// Card matches the set id followed by a space, so set-01 cannot match a card for set-010.
        /// </summary>
        static string Summary(Control library) { return Ui.Find<Label>(library, l => l.AccessibleName == "Library summary").Text; }

        static Panel Card(Control library, string id) { return Ui.Find<Panel>(library, p => p.AccessibleName != null && p.AccessibleName.StartsWith(id + " ")); }

        /// <summary>
        /// Number of cards currently in the card panel, which is the number of sets passing every
        /// filter.
        /// </summary>
        static int Shown(Control library) { return Ui.Find<FlowLayoutPanel>(library, f => f.AccessibleName == "Wallpaper set cards").Controls.Count; }

        static ComboBox Combo(Control library, string name) { return Ui.Find<ComboBox>(library, c => c.AccessibleName == name); }

        [Fact]
        public void LibraryLoadsValidatesAndRefreshes()
        {
            using (var sandbox = new Sandbox())
            {
                WallpaperLibraryForm library = Open(sandbox);
                // Five cataloged sets, three live enabled: set-04 is under review and set-05 is
                // archived and invalid.
                Assert.StartsWith("5 cataloged sets · 3 live enabled · 0 favorites · 1 review · 1 archived · 5 shown", Summary(library));
                Assert.NotNull(Ui.Find<Label>(Card(library, "set-05"), "ARCHIVED · INVALID · installed folder is missing"));
                // set-01's card preview is 720 pixels wide, and at least four PNG previews are
                // cached under the state folder.
                Assert.NotNull(Ui.Find<PictureBox>(Card(library, "set-01"), p => p.Image != null && p.Image.Width == 720));
                Assert.True(Directory.GetFiles(Path.Combine(sandbox.State, "preview-cache"), "*.png").Length >= 4);

                // Deleting one image from set-02 and refreshing makes it invalid. The card names
                // the missing file, live enabled drops from 3 to 2, and its Apply button is
                // disabled.
                File.Delete(Path.Combine(sandbox.Sets, "set-02", "DISPLAY1-primary-SAM7089-2560x1440.png"));
                Ui.Find<Button>(library, "Refresh").PerformClick();
                Ui.PumpUntil(() => Ui.Find<Label>(Card(library, "set-02"), "INVALID · missing DISPLAY1-primary-SAM7089-2560x1440.png") != null);
                Assert.StartsWith("5 cataloged sets · 2 live enabled", Summary(library));
                Assert.False(Ui.Find<Button>(Card(library, "set-02"), "Apply set now").Enabled);
            }
        }

        [Fact]
        public void LibrarySearchStatusAndArcFiltersNarrowTheCards()
        {
            using (var sandbox = new Sandbox())
            {
                WallpaperLibraryForm library = Open(sandbox);
                // A search for "forge" leaves only set-03. The search waits on the card count,
                // while the combo filters below are asserted straight away.
                Ui.Find<TextBox>(library, t => t.AccessibleName == "Search wallpaper sets").Text = "forge";
                Ui.PumpUntil(() => Shown(library) == 1);
                Assert.NotNull(Card(library, "set-03"));
                Ui.Find<TextBox>(library, t => t.AccessibleName == "Search wallpaper sets").Text = "";
                // Review shows set-04 alone, and Invalid includes set-05.
                Combo(library, "Set status filter").SelectedItem = "Review";
                Assert.Equal(1, Shown(library));
                Assert.NotNull(Card(library, "set-04"));
                Combo(library, "Set status filter").SelectedItem = "Invalid";
                Assert.NotNull(Card(library, "set-05"));
                Combo(library, "Set status filter").SelectedItem = "All sets";
                // Status is reset to All sets first, so only the arc filter narrows the cards,
                // leaving two sets.
                Combo(library, "Story arc filter").SelectedItem = "The Obsidian Gate";
                Assert.Equal(2, Shown(library));
            }
        }

        [Fact]
        public void LibraryRotationSettingsAreSavedAndReported()
        {
            using (var sandbox = new Sandbox())
            {
                WallpaperLibraryForm library = Open(sandbox);
                // The arc picker stays disabled until the mode is Selected arc.
                Assert.False(Combo(library, "Story arc for selected-arc mode").Enabled);
                Combo(library, "Rotation mode").SelectedItem = "Selected arc";
                Combo(library, "Story arc for selected-arc mode").SelectedItem = "The Deep Furnace";
                // The label Selected arc is saved as Mode "Arc", and interval index 4 is saved as
                // 120 minutes.
                Combo(library, "Wallpaper rotation interval").SelectedIndex = 4;
                string settings = sandbox.ReadState("rotation-settings.json");
                Assert.Contains("\"Mode\":\"Arc\"", settings);
                Assert.Contains("\"Arc\":\"The Deep Furnace\"", settings);
                Assert.Contains("\"IntervalMinutes\":120", settings);
                // Three edits (mode, arc, interval) give exactly three settings-changed callbacks.
                Assert.Equal(3, settingsChanges);
                // set-01 lies outside The Deep Furnace, so its card says so.
                Assert.Equal("Outside the selected story arc", Ui.Find<Label>(Card(library, "set-01"), "Outside the selected story arc").Text);
            }
        }

        [Fact]
        public void LibraryEnabledAndFavoriteKeepTwoLiveSetsEnabled()
        {
            using (var sandbox = new Sandbox())
            {
                WallpaperLibraryForm library = Open(sandbox);
                // Favoriting writes set-02 to favorite-wallpaper-sets.txt. Disabling set-01 writes
                // disabled-wallpaper-sets.txt and brings live enabled from 3 to 2.
                Ui.Find<CheckBox>(Card(library, "set-02"), "Favorite ×3").Checked = true;
                Ui.Pump(300);
                Assert.Equal("set-02", sandbox.ReadState("favorite-wallpaper-sets.txt").Trim());
                Ui.Find<CheckBox>(Card(library, "set-01"), "Enabled").Checked = false;
                Ui.Pump(300);
                Assert.Equal("set-01", sandbox.ReadState("disabled-wallpaper-sets.txt").Trim());
                Assert.StartsWith("5 cataloged sets · 2 live enabled · 1 favorites", Summary(library));

                // Disabling set-02 as well would leave one live set, so the change is refused. The
                // dialog is answered OK, the disabled file still holds only set-01, and the box is
                // back to checked.
                using (Ui.Answer("Preference was not saved", "OK"))
                    Ui.Find<CheckBox>(Card(library, "set-02"), "Enabled").Checked = false;
                Ui.Pump(300);
                Assert.Equal("set-01", sandbox.ReadState("disabled-wallpaper-sets.txt").Trim());
                Assert.True(Ui.Find<CheckBox>(Card(library, "set-02"), "Enabled").Checked);
            }
        }

        [Fact]
        public void LibraryListsRemovesAndClearsPerMonitorExclusions()
        {
            using (var sandbox = new Sandbox())
            {
                // Seeds two exclusions in the same "hardware id|image key" form that the tray's
                // Exclude menu writes.
                File.WriteAllText(sandbox.StatePath("wallpaper-exclusions.txt"), "SAM711A|set-01/DISPLAY4-upper-right-SAM711A-3440x1440.png\nACR03F0|set-02/DISPLAY2-lower-left-ACR03F0-2560x1440.png\n");
                WallpaperLibraryForm library = Open(sandbox);
                ListBox list = Ui.Find<ListBox>(library, l => l.AccessibleName == "Per-monitor wallpaper exclusions");
                // Entries read role · key, and Lower-left comes first although it is second in the
                // file.
                Assert.Equal(new[] { "Lower-left · set-02/DISPLAY2-lower-left-ACR03F0-2560x1440.png", "Ultrawide upper-right · set-01/DISPLAY4-upper-right-SAM711A-3440x1440.png" }, list.Items.Cast<object>().Select(item => item.ToString()));
                // The excluded image marks set-01's card with its role and a whole-set skip. The
                // Excluded filter shows both affected sets.
                Assert.NotNull(Ui.Find<Label>(Card(library, "set-01"), "Excluded: Ultrawide upper-right image (whole set skipped)"));
                Combo(library, "Set status filter").SelectedItem = "Excluded";
                Assert.Equal(2, Shown(library));

                // Removing the first listed entry (Lower-left, set-02) leaves only the set-01 line
                // in the file.
                list.SelectedIndex = 0;
                Ui.Find<Button>(library, "Remove selected").PerformClick();
                Assert.Equal("SAM711A|set-01/DISPLAY4-upper-right-SAM711A-3440x1440.png", sandbox.ReadState("wallpaper-exclusions.txt").Trim());
                // Clear all asks for confirmation; answering Yes empties the file and shows the
                // empty-list label.
                using (Ui.Answer("Crimson Obsidian", "Yes"))
                    Ui.Find<Button>(library, "Clear all").PerformClick();
                Assert.Equal("", sandbox.ReadState("wallpaper-exclusions.txt").Trim());
                Assert.NotNull(Ui.Find<Label>(library, "No per-monitor exclusions."));
            }
        }

        [Fact]
        public void DetailWindowWalksChaptersInSequenceAppliesAndOffersNoApplyForInvalidSets()
        {
            using (var sandbox = new Sandbox())
            {
                WallpaperLibraryForm library = Open(sandbox);
                // Opening details on set-01 and pressing Next until it disables visits SET-01 to
                // SET-05 in order, collecting the first six characters of each title.
                Ui.Find<Button>(Card(library, "set-01"), "View details").PerformClick();
                WallpaperSetDetailForm detail = Ui.OpenForm<WallpaperSetDetailForm>();
                Label title = Ui.Find<Label>(detail, l => l.AccessibleName == "Chapter title");
                Ui.PumpUntil(() => title.Text.StartsWith("SET-01"));
                Ui.PumpUntil(() => Ui.Find<PictureBox>(detail, p => p.AccessibleName == "Ultrawide upper-right panel").Image != null);
                PictureBox ultrawide = Ui.Find<PictureBox>(detail, p => p.AccessibleName == "Ultrawide upper-right panel");
                // The ultrawide panel ends further right than the upper-left panel and sits above
                // the primary lower-right panel.
                Assert.True(ultrawide.Right > Ui.Find<PictureBox>(detail, p => p.AccessibleName == "Upper-left panel").Right);
                Assert.True(ultrawide.Top < Ui.Find<PictureBox>(detail, p => p.AccessibleName == "Primary lower-right panel").Top);

                var seen = new List<string> { title.Text.Substring(0, 6) };
                Button next = Ui.Find<Button>(detail, "Next chapter >");
                while (next.Enabled) { next.PerformClick(); seen.Add(title.Text.Substring(0, 6)); }
                Assert.Equal(new[] { "SET-01", "SET-02", "SET-03", "SET-04", "SET-05" }, seen);
                // The last chapter, set-05, is invalid, so its story beat gives the reason and
                // Apply is disabled.
                Assert.Contains("INVALID · installed folder is missing", Ui.Find<Label>(detail, l => l.AccessibleName == "Story beat").Text);
                Button apply = Ui.Find<Button>(detail, "Apply set now");
                Assert.False(apply.Enabled);

                // View details on another card reuses the open detail window: the same title label
                // now shows SET-02. Apply then calls the library's apply stub with set-02.
                Ui.Find<Button>(Card(library, "set-02"), "View details").PerformClick();
                Assert.StartsWith("SET-02", title.Text);
                apply.PerformClick();
                Ui.PumpUntil(() => applied.Count == 1);
                Assert.Equal("set-02", applied[0]);
                // The stub's result text appears in the detail window.
                Ui.PumpUntil(() => Ui.Find<Label>(detail, "Applied set-02.") != null);

                // Disposing the detail window clears the panel images.
                detail.Dispose();
                Assert.Null(ultrawide.Image);
            }
        }

        /// <summary>
        /// Writes a blank PNG of the given size to a uniquely named temp file and returns its path.
        /// </summary>
        static string Placeholder(int width, int height)
        {
            string path = Path.Combine(Path.GetTempPath(), "crimson-image-" + Guid.NewGuid().ToString("N") + ".png");
            using (var bitmap = new Bitmap(width, height)) bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            return path;
        }

        [Fact]
        public void FullResolutionViewerSwitchesBetweenFitAndActualSize()
        {
            using (new Sandbox())
            using (var viewer = new FullResolutionImageForm(Placeholder(3440, 1440), "Ember Threshold", "Ultrawide upper-right"))
            {
                viewer.Show();
                Label status = Ui.Find<Label>(viewer, l => l.AccessibleName == "Image inspection status");
                // The viewer opens in fit mode: the status reports 3440 x 1440 pixels, Fit is
                // disabled and the image box is narrower than the image. 100% sets the exact size
                // and enables Fit, and Fit shrinks the image again.
                Ui.PumpUntil(() => status.Text.StartsWith("3440 x 1440 pixels"));
                Button fit = Ui.Find<Button>(viewer, "Fit"), actual = Ui.Find<Button>(viewer, "100%");
                PictureBox image = Ui.Find<PictureBox>(viewer, p => p.Image != null);
                Assert.False(fit.Enabled);
                Assert.True(image.Width < 3440);
                actual.PerformClick();
                Assert.Equal(new Size(3440, 1440), image.Size);
                Assert.True(fit.Enabled);
                fit.PerformClick();
                Assert.True(image.Width < 3440);
            }
        }

        [Fact]
        public void DetachedImagesScaleDownOnlyHoldNoFileAndHonourCancellation()
        {
            string path = Placeholder(3440, 1440);
            // Scaling keeps the aspect ratio: 3440×1440 into 344×1000 gives a factor of 0.1, so
            // the result is 344×144.
            using (Bitmap scaled = WallpaperSetDetailForm.LoadDetachedImage(path, 344, 1000, CancellationToken.None))
                Assert.Equal(new Size(344, 144), scaled.Size);
            // Unlimited bounds return the original size, never enlarged. Deleting the file while
            // the bitmap is alive succeeds, so no file handle is held.
            using (Bitmap full = WallpaperSetDetailForm.LoadDetachedImage(path, int.MaxValue, int.MaxValue, CancellationToken.None))
            {
                File.Delete(path);
                Assert.Equal(new Size(3440, 1440), full.Size);
            }
            // A token that is already cancelled makes the load throw OperationCanceledException.
            Assert.Throws<OperationCanceledException>(() => WallpaperSetDetailForm.LoadDetachedImage(Placeholder(10, 10), 5, 5, new CancellationToken(true)));
        }

        [Fact]
        public void DisplaysFormSuggestsAndSavesTheMapping()
        {
            // Two displays: a 2560-wide one left of the origin with path "left", and a 3440-wide
            // one at the origin with path "main".
            using (var sandbox = new Sandbox())
            using (var form = new DisplayMappingForm(sandbox.State, () => new List<DisplayTarget>
            {
                new DisplayTarget { Path = "left", Label = "Display 1", Bounds = new Rectangle(-2560, 0, 2560, 1440) },
                new DisplayTarget { Path = "main", Label = "Display 2", Bounds = new Rectangle(0, 0, 3440, 1440) }
            }))
            {
                form.Show();
                Ui.Pump(200);
                // Suggest then Save writes the mapping JSON: the first two role keys get main and
                // left, the other two stay empty, and CyclePanels is true.
                Ui.Find<Button>(form, "Suggest layout").PerformClick();
                Ui.Find<Button>(form, "Save mapping").PerformClick();
                Assert.Equal("{\"SchemaVersion\":1,\"Roles\":{\"SAM7089\":\"main\",\"ACR03F0\":\"left\",\"BVT623C\":\"\",\"SAM711A\":\"\"},\"CyclePanels\":true}", sandbox.ReadState("display-mapping.json"));
            }
        }
    }
}
