/*
 * Drives the setup wizard and the theme manager the way a user would, each on a fresh Sandbox, and
 * checks the files they leave in the state folder and the installed wallpaper sets. Each click is
 * followed by a message-loop pump until the clicked button is enabled again. Ui.Answer timers
 * dismiss the modal windows an operation raises. Processes the code under test starts, the
 * Wallpaper Library and the built setup host, are found and ended with pgrep and pkill by their
 * full command lines, so these tests need a Unix host running Mono.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace CrimsonObsidian.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// True when pgrep finds at least one process whose full command line matches pattern as an
        /// extended regular expression; pgrep exits 0 on a match and 1 on none. Output is
        /// redirected and read to the end before waiting, so a long list of IDs cannot fill the
        /// pipe and stall pgrep before it exits.
        /// </summary>
        static bool Running(string pattern)
        {
            using (Process search = Process.Start(new ProcessStartInfo("pgrep", "-f \"" + pattern + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                search.StandardOutput.ReadToEnd();
                search.WaitForExit();
                return search.ExitCode == 0;
            }
        }

        /// <summary>
        /// Ends every process whose command line matches pattern and waits for pkill to exit; its
        /// exit code is not checked, so finding nothing is not an error.
        /// </summary>
        static void Stop(string pattern) { Process.Start("pkill", "-f \"" + pattern + "\"").WaitForExit(); }

        /// <summary>
        /// Clicks button and pumps until that button is enabled again and the status box no longer
        /// ends in "...", which marks a finished operation; PumpUntil's 90-second default applies.
        /// While the click runs, the Answer timer presses Save and finish on a "Set up your
        /// displays" window if one opens, and leaving the using block stops the timer. Returns the
        /// whole status text after checking how it starts.
        /// </summary>
        static string Run(SetupWizardForm wizard, string button, string expectedStatus)
        {
            TextBox status = Ui.Find<TextBox>(wizard, t => t.AccessibleName == "Setup status output");
            using (Ui.Answer("Set up your displays", "Save and finish"))
            {
                Ui.Find<Button>(wizard, button).PerformClick();
                Ui.PumpUntil(() => Ui.Find<Button>(wizard, button).Enabled && !status.Text.EndsWith("..."));
            }
            Assert.StartsWith(expectedStatus, status.Text);
            return status.Text;
        }

        [Fact]
        public void WizardInstallsTheLibraryShowsTheDisplayStepAndOpensTheLibrary()
        {
            using (var sandbox = new Sandbox())
            using (var wizard = new SetupWizardForm(sandbox.State, sandbox.Package))
            {
                wizard.Show();
                Ui.Find<CheckBox>(wizard, "Start wallpaper rotation in the system tray automatically when I sign in").Checked = false;
                Run(wizard, "Install Selected Experience", "Installation completed successfully.");
                // The install must leave the tray executable in the rotation folder, the set-04
                // images under Sets, a rotation state on set-01 and a display mapping with a
                // SAM7089 role.
                Assert.True(File.Exists(sandbox.StatePath(Path.Combine("rotation", "CrimsonObsidianTray.exe"))));
                Assert.True(File.Exists(Path.Combine(sandbox.Sets, "set-04", "DISPLAY4-upper-right-SAM711A-3440x1440.png")));
                Assert.Contains("\"CurrentSet\": \"set-01\"", sandbox.ReadState("rotation-state.json"));
                Assert.Contains("\"SAM7089\":", sandbox.ReadState("display-mapping.json"));
                // With a null second argument, the theme manager's starting source is expected to
                // be the package folder that was handed to the wizard.
                Assert.Equal(sandbox.Package, ThemeManagerForm.ResolveInitialSourceRoot(sandbox.State, null));
                // The library is expected to run as a separate process: the installed tray with
                // --library. It gets 20 seconds to appear and is then ended so it does not outlive
                // the sandbox.
                string library = Path.Combine(sandbox.State, "rotation", "CrimsonObsidianTray.exe") + " --library";
                Ui.PumpUntil(() => Running(library), 20);
                Stop(library);
            }
        }

        [Fact]
        public void WizardFullThemeAppliesTheChosenLayersAndRestoreUninstallAsksFirst()
        {
            using (var sandbox = new Sandbox())
            using (var wizard = new SetupWizardForm(sandbox.State, sandbox.Package))
            {
                wizard.Show();
                Ui.Find<RadioButton>(wizard, r => r.Text.StartsWith("Install Full Native")).Checked = true;
                Ui.Find<CheckBox>(wizard, c => c.Text.StartsWith("Native Windows event sounds")).Checked = false;
                // The open-library option is cleared, so unlike the install test no library
                // process is waited for or stopped here.
                Ui.Find<CheckBox>(wizard, "Open the Wallpaper Library window as soon as installation completes").Checked = false;
                Run(wizard, "Install Selected Experience", "Installation completed successfully.");
                // With sounds cleared, the full install records exactly these four layers, in this
                // order, one per line, and leaves no theme-operation.json behind.
                Assert.Equal(new[] { "Desktop", "Rotation", "Terminal", "IconsCursors" }, File.ReadAllLines(sandbox.StatePath("theme-layers.txt")));
                Assert.False(File.Exists(sandbox.StatePath("theme-operation.json")));
                Assert.Contains("\"CurrentSet\": \"set-01\"", sandbox.ReadState("rotation-state.json"));

                // Answer presses Cancel inside the confirmation's own message loop, so when
                // PerformClick returns the dialog is closed and the installed sets must still be
                // there.
                using (Ui.Answer("Confirm Restore", "Cancel"))
                    Ui.Find<Button>(wizard, "Restore & Uninstall...").PerformClick();
                Assert.True(Directory.Exists(sandbox.Sets));
                // Confirming with OK runs the restore. Its status must list the same four layers,
                // and afterwards the sets, the rotation folder and the layer list are all gone.
                using (Ui.Answer("Confirm Restore", "OK"))
                    Assert.Contains("Restored layers: Desktop, Rotation, Terminal, IconsCursors", Run(wizard, "Restore & Uninstall...", "Uninstall completed successfully."));
                Assert.False(Directory.Exists(sandbox.Sets));
                Assert.False(Directory.Exists(sandbox.StatePath("rotation")));
                Assert.False(File.Exists(sandbox.StatePath("theme-layers.txt")));
            }
        }

        [Fact]
        public void ThemeSettingsApplyAndRestoreLayersAndRefuseWhileAnotherOperationRuns()
        {
            using (var sandbox = new Sandbox())
            {
                // The saved source points at a folder that does not exist, but ProjectRoot names
                // the package, so the manager can be opened with a null source; the sandbox root
                // by itself is checked not to count as a complete package.
                File.WriteAllText(sandbox.StatePath("theme-source.json"), "{\"SourceRoot\":\"/nowhere\",\"ProjectRoot\":\"" + sandbox.Package + "\"}");
                Assert.False(ThemeManagerForm.IsCompletePackageDirectory(sandbox.Root));
                using (var manager = new ThemeManagerForm(sandbox.State, null))
                {
                    manager.Show();
                    TextBox status = Ui.Find<TextBox>(manager, t => t.AccessibleName == "Theme operation output");
                    // Clicks, pumps until the button is enabled again and returns the status text;
                    // unlike Run it does not wait for a trailing "...".
                    Func<string, string> run = button =>
                    {
                        Ui.Find<Button>(manager, button).PerformClick();
                        Ui.PumpUntil(() => Ui.Find<Button>(manager, button).Enabled);
                        return status.Text;
                    };
                    Ui.Find<CheckBox>(manager, c => c.AccessibleName == "Sounds layer").Checked = false;
                    Assert.StartsWith("Theme layers applied.", run("Apply Selected Layers"));
                    Assert.Equal(new[] { "Desktop", "Terminal", "IconsCursors" }, File.ReadAllLines(sandbox.StatePath("theme-layers.txt")));
                    // Only Terminal stays checked, so Restore acts on Terminal alone, and the
                    // recorded list keeps Desktop and IconsCursors.
                    Ui.Find<CheckBox>(manager, c => c.AccessibleName == "Desktop layer").Checked = false;
                    Ui.Find<CheckBox>(manager, c => c.AccessibleName == "IconsCursors layer").Checked = false;
                    Assert.StartsWith("Theme layers restored.", run("Restore Selected Layers"));
                    Assert.Equal(new[] { "Desktop", "IconsCursors" }, File.ReadAllLines(sandbox.StatePath("theme-layers.txt")));

                    // A theme-operation.json naming this live test process makes Apply refuse, and
                    // the status box then holds only the refusal message.
                    sandbox.StartThemeOperation();
                    Assert.Equal("Another theme operation is running. Try again when it finishes.", run("Apply Selected Layers"));
                }
            }
        }

        [Fact]
        public void LauncherBuildsTheMissingTrayAndStartsItsSetup()
        {
            using (var sandbox = new Sandbox())
            {
                // A package copy without its bin folder makes the launcher build the tray before
                // it starts setup.
                string package = Path.Combine(sandbox.Root, "package");
                Sandbox.CopyDirectory(sandbox.Package, package);
                Directory.Delete(Path.Combine(package, "bin"), true);
                // The launcher gets two minutes and must exit with 0, leaving behind a setup host
                // whose executable name matches the SetupHost pattern and that runs with --setup;
                // that host is then ended.
                using (Process launcher = Process.Start(new ProcessStartInfo("mono", "CrimsonObsidianSetup.exe") { WorkingDirectory = package, UseShellExecute = false }))
                {
                    Assert.True(launcher.WaitForExit(120000));
                    Assert.Equal(0, launcher.ExitCode);
                }
                Assert.True(Running("CrimsonObsidian-SetupHost-.*exe --setup"));
                Stop("CrimsonObsidian-SetupHost-.*exe --setup");
                // The built wizard runs outside the package and finds it as its working folder.
                Environment.CurrentDirectory = package;
                Assert.Equal(package, SetupWizardForm.ResolveSetupPackageRoot(sandbox.State, null));
            }
        }
    }
}
