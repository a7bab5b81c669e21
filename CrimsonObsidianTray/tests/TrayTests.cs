/*
 * End-to-end tests of the tray application driving the installed rotation engine over the sample
 * sets. Each test builds a TrayApplicationContext and triggers changes from the tray menu, the
 * automatic schedule or the Wallpaper Library. It waits for a run to start and finish through
 * Busy, then reads the state, request, health, exclusion and history files. The tests read and set
 * the tray's trayIcon, paused and nextChange fields directly; setting nextChange to now makes a
 * change due at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CrimsonObsidian.Tests
{
    public class TrayTests
    {
        /// <summary>
        /// Finds the CurrentSet property by plain text search and splits on quotes: for
        /// "CurrentSet": "set-01", the pieces are "", CurrentSet, ": ", set-01, so index 3 is the
        /// value. Returns null when the file or the property is missing.
        /// </summary>
        static string CurrentSet(Sandbox sandbox)
        {
            string state = sandbox.ReadState("rotation-state.json");
            int start = state.IndexOf("\"CurrentSet\"", StringComparison.Ordinal);
            return start < 0 ? null : state.Substring(start).Split('"')[3];
        }

        /// <summary>
        /// Waits for a run to begin, then to end, then pumps 1.2 seconds more so the tray and
        /// library can take in the result. Waiting for Busy first keeps a call made before the run
        /// starts from returning at once.
        /// </summary>
        static void WaitForEngine(TrayApplicationContext tray)
        {
            Ui.PumpUntil(() => tray.Busy);
            Ui.PumpUntil(() => !tray.Busy);
            Ui.Pump(1200);
        }

        [Fact]
        public void TrayMenuOpensTheLibraryChangesPausesExcludesAndExits()
        {
            using (Sandbox sandbox = new Sandbox().Install())
            {
                // Setting this event later asks the running tray to show the library.
                var libraryRequest = new EventWaitHandle(false, EventResetMode.AutoReset);
                TrayApplicationContext tray = new TrayApplicationContext(false, libraryRequest);
                ToolStripItemCollection menu = tray.trayIcon.ContextMenuStrip.Items;
                Assert.Equal("Crimson Obsidian", tray.trayIcon.Text);
                menu.Cast<ToolStripItem>().First(item => item.Text == "Next wallpaper").PerformClick();
                WaitForEngine(tray);
                // The first Next after install is expected to land on set-01 and to record both a
                // Success outcome and a Next request.
                Assert.Equal("set-01", CurrentSet(sandbox));
                Assert.Contains("\"LastOutcome\":\"Success\"", sandbox.ReadState("tray-health.json"));
                Assert.Contains("\"Action\":\"Next\"", sandbox.ReadState("rotation-request.json"));

                menu.Cast<ToolStripItem>().First(item => item.Text == "Pause rotation").PerformClick();
                Assert.True(tray.paused);
                // Pausing relabels the third menu item in place.
                Assert.Equal("Resume rotation", menu[2].Text);

                // Showing the menu is expected to build the Exclude submenu, with one item per
                // panel.
                tray.trayIcon.ContextMenuStrip.Show(0, 0);
                ToolStripMenuItem exclude = (ToolStripMenuItem)menu.Cast<ToolStripItem>().First(item => item.Text == "Exclude current image");
                tray.trayIcon.ContextMenuStrip.Close();
                Assert.Equal(4, exclude.DropDownItems.Count);
                ToolStripItem ultrawide = exclude.DropDownItems.Cast<ToolStripItem>().First(item => item.Text.StartsWith("Panel 4"));
                Assert.Contains("Ember Threshold", ultrawide.Text);
                ultrawide.PerformClick();
                // An exclusion line is the panel ID, a pipe, then the "set/filename" key.
                Assert.Equal("SAM711A|set-01/DISPLAY4-upper-right-SAM711A-3440x1440.png", sandbox.ReadState("wallpaper-exclusions.txt").Trim());

                // A second launch with --library signals the running tray; the menu item then
                // brings the same window forward.
                libraryRequest.Set();
                // The menu item must bring the same library forward, not open a second one.
                Ui.PumpUntil(() => Ui.OpenForm<WallpaperLibraryForm>() != null);
                WallpaperLibraryForm library = Ui.OpenForm<WallpaperLibraryForm>();
                menu.Cast<ToolStripItem>().First(item => item.Text == "Open Wallpaper Library").PerformClick();
                Assert.Single(Application.OpenForms.OfType<WallpaperLibraryForm>());
                // The library must show the one exclusion, and the current set Ember Threshold
                // shown as paused.
                Ui.PumpUntil(() => Ui.Find<Button>(library, b => b.Text.StartsWith("PER-MONITOR EXCLUSIONS (1)")) != null);
                Ui.PumpUntil(() => Ui.Find<Label>(library, l => l.Text.StartsWith("Now playing: Ember Threshold") && l.Text.Contains("Paused")) != null);

                // Exit hides the icon at once; the library closes afterwards, which the test waits
                // for.
                menu.Cast<ToolStripItem>().First(item => item.Text == "Exit").PerformClick();
                Assert.False(tray.trayIcon.Visible);
                Ui.PumpUntil(() => library.IsDisposed);
            }
        }

        [Fact]
        public void AutomaticRotationRunsWhenDueAndBacksOffAfterAFailureWithHealthSaved()
        {
            using (Sandbox sandbox = new Sandbox().Install())
            {
                // The seeded Unavailable health lets the next success be checked: it keeps that
                // message as LastWaitingReason and clears LastError.
                File.WriteAllText(sandbox.StatePath("tray-health.json"), "{\"LastOutcome\":\"Unavailable\",\"LastError\":\"The configured desktop is not currently available.\"}");
                TrayApplicationContext tray = new TrayApplicationContext(true, null);
                // The first automatic change is one 30-minute interval ahead; the lower bound of
                // 29 allows for startup time.
                Assert.InRange((tray.nextChange - DateTime.Now).TotalMinutes, 29, 30);
                tray.nextChange = DateTime.Now;
                WaitForEngine(tray);
                Assert.Equal("set-01", CurrentSet(sandbox));
                string health = sandbox.ReadState("tray-health.json");
                Assert.Contains("\"LastTrigger\":\"Automatic\"", health);
                Assert.Contains("\"LastWaitingReason\":\"The configured desktop is not currently available.\"", health);
                Assert.Contains("\"LastError\":null", health);
                // After a success, the next change is again a full interval away.
                Assert.InRange((tray.nextChange - DateTime.Now).TotalMinutes, 29, 30);

                // A theme operation in progress holds the change back.
                sandbox.StartThemeOperation();
                tray.nextChange = DateTime.Now;
                // No engine run is awaited here. The hold shows only as a Waiting outcome, and the
                // set stays set-01. The lock is then deleted so it does not affect the failure
                // case.
                Ui.PumpUntil(() => sandbox.ReadState("tray-health.json").Contains("\"LastOutcome\":\"Waiting\""));
                Assert.Equal("set-01", CurrentSet(sandbox));
                File.Delete(sandbox.StatePath("theme-operation.json"));

                // Every live set disabled: the engine fails and the next try comes after a minute.
                File.WriteAllText(sandbox.StatePath("disabled-wallpaper-sets.txt"), "set-01\nset-02\nset-03\n");
                tray.nextChange = DateTime.Now;
                WaitForEngine(tray);
                Assert.Contains("\"LastError\":\"No enabled wallpaper set is eligible for rotation.\"", sandbox.ReadState("tray-health.json"));
                // After the failure, the retry is about a minute away instead of the interval; 50
                // to 61 seconds allows for the 1.2 seconds WaitForEngine pumped afterwards.
                Assert.InRange((tray.nextChange - DateTime.Now).TotalSeconds, 50, 61);
                WallpaperLibraryForm library = Ui.OpenForm<WallpaperLibraryForm>();
                // The failure text must reach the library's status line as well.
                Ui.PumpUntil(() => Ui.Find<Label>(library, l => l.Text.Contains("Last change failed: No enabled wallpaper set")) != null);
            }
        }

        [Fact]
        public void LibraryAppliesGoesBackAndPausesThroughTheTrayEngine()
        {
            using (Sandbox sandbox = new Sandbox().Install())
            {
                TrayApplicationContext tray = new TrayApplicationContext(true, null);
                WallpaperLibraryForm library = Ui.OpenForm<WallpaperLibraryForm>();
                // A card's accessible name starts with the set ID and a space, so looking up
                // set-01 cannot match a set-010 card.
                Func<string, Panel> card = id => Ui.Find<Panel>(library, p => p.AccessibleName != null && p.AccessibleName.StartsWith(id + " "));
                // Waits until cards exist and Refresh is enabled before anything is clicked.
                Ui.PumpUntil(() => card("set-03") != null && Ui.Find<Button>(library, "Refresh").Enabled);

                Ui.Find<Button>(card("set-03"), "Apply set now").PerformClick();
                WaitForEngine(tray);
                Assert.Equal("set-03", CurrentSet(sandbox));
                Ui.PumpUntil(() => Ui.Find<Label>(card("set-03"), "CURRENT") != null);
                Assert.NotNull(Ui.Find<Label>(library, l => l.Text.StartsWith("Applied set-03")));

                Ui.Find<Button>(library, "Next").PerformClick();
                WaitForEngine(tray);
                Assert.NotEqual("set-03", CurrentSet(sandbox));
                // Previous becomes enabled once history holds the set-03 setup; going back must
                // restore set-03 and record a Previous request.
                Ui.PumpUntil(() => Ui.Find<Button>(library, "Previous").Enabled);
                Ui.Find<Button>(library, "Previous").PerformClick();
                WaitForEngine(tray);
                Assert.Equal("set-03", CurrentSet(sandbox));
                Assert.Contains("\"Action\":\"Previous\"", sandbox.ReadState("rotation-request.json"));
                // The restored setup leaves the history, so nothing earlier is left to restore.
                Ui.PumpUntil(() => !Ui.Find<Button>(library, "Previous").Enabled);
                // Applying the set already showing keeps no entry that Previous could not restore.
                Ui.Find<Button>(card("set-03"), "Apply set now").PerformClick();
                WaitForEngine(tray);
                // The history file must not mention set-03 at all.
                Assert.DoesNotContain("set-03", sandbox.ReadState("wallpaper-history.json"));

                Ui.Find<Button>(library, "Pause").PerformClick();
                Ui.PumpUntil(() => Ui.Find<Button>(library, "Resume") != null);
                // The library's Pause sets the same paused flag that the tray menu sets.
                Assert.True(tray.paused);

                // A set whose image went missing after loading is refused by the engine; the failure reaches the Library.
                File.Delete(Path.Combine(sandbox.Sets, "set-02", "DISPLAY1-primary-SAM7089-2560x1440.png"));
                Ui.Find<Button>(card("set-02"), "Apply set now").PerformClick();
                WaitForEngine(tray);
                // The engine's refusal must reach the library, and health records Failure, not
                // Waiting.
                Assert.NotNull(Ui.Find<Label>(library, l => l.Text.Contains("'set-02' is not available to apply")));
                Assert.Contains("\"LastOutcome\":\"Failure\"", sandbox.ReadState("tray-health.json"));

                // A theme operation refuses the change at once; the card offers Apply again.
                sandbox.StartThemeOperation();
                Ui.Find<Button>(card("set-01"), "Apply set now").PerformClick();
                // No WaitForEngine: the refusal must show right after the click, and the card's
                // button must stay enabled.
                Assert.NotNull(Ui.Find<Label>(library, l => l.Text.StartsWith("A theme operation is running.")));
                Assert.True(Ui.Find<Button>(card("set-01"), "Apply set now").Enabled);
            }
        }
    }
}
