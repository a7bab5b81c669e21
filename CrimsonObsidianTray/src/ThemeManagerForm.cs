/*
 * Shows the package folder, one checkbox per theme layer and a status box, and turns an Apply or
 * Restore click into one Windows PowerShell command. That command runs the package's
 * Apply-CrimsonObsidian.ps1 on a pool thread. The package folder is fixed at construction by
 * ResolveInitialSourceRoot, and each click checks it again with IsCompletePackageDirectory before
 * anything runs. The busy flag is set through SetBusy before the run and cleared in the UI-thread
 * continuation. While it is set, a second click is ignored, the inputs are disabled and the window
 * cannot close until the script returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace CrimsonObsidian {
    /// <summary>
    /// Advanced theme settings: applies or restores the native layers through the package's
    /// Apply-CrimsonObsidian.ps1, one operation at a time.
    /// </summary>
    internal sealed class ThemeManagerForm : Form {
        /// <summary>
        /// Layer identifiers passed to the script's -Layers argument. Index i matches layerTexts[i]
        /// and layerChecks[i], so the three arrays must keep the same order and length.
        /// </summary>
        private static readonly string[] LayerNames = { "Desktop", "Terminal", "Sounds", "IconsCursors" };
        private readonly string stateRoot;
        private readonly string packageRoot;
        private readonly CheckBox[] layerChecks;
        private readonly Button applyButton;
        private readonly Button restoreButton;
        private readonly TextBox statusBox;
        private bool busy;

        internal ThemeManagerForm(string stateDirectory, string packageDirectory)
        {
            // With no state folder given, this falls back to the Crimson Obsidian folder under
            // local application data, the same one the tray uses. Both theme-source.json and the
            // running-operation check are looked up here.
            stateRoot = stateDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Crimson Obsidian");
            packageRoot = ResolveInitialSourceRoot(stateRoot, packageDirectory);
            Text = "Crimson Obsidian — Advanced Theme Settings";
            Size = new Size(640, 520);
            MinimumSize = new Size(560, 460);
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10f);

            // Four rows: the package label and the checkbox list size to their content, the button
            // bar gets a fixed 48 pixels, and the status box takes all remaining height.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 4 };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // A null package root shows as "not found". The buttons stay enabled, and
            // RunThemeAction reports the problem when one is clicked.
            layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(590, 0), Margin = new Padding(0, 0, 0, 10), Text = "Package folder: " + (packageRoot ?? "not found") }, 0, 0);

            var layerPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            string[] layerTexts = { "Obsidian and crimson Windows 11 dark palette", "Windows Terminal color scheme (Crimson Obsidian)", "Native Windows event sounds (6 subtle obsidian & chime WAV cues)", "Custom obsidian folder icon and precision cursor set" };
            layerChecks = new CheckBox[LayerNames.Length];
            for (int i = 0; i < LayerNames.Length; i++) {
                // Every layer starts checked, so an untouched dialog applies or restores all four.
                layerChecks[i] = new CheckBox { AutoSize = true, Checked = true, Text = layerTexts[i], AccessibleName = LayerNames[i] + " layer" };
                layerPanel.Controls.Add(layerChecks[i]);
            }
            layout.Controls.Add(layerPanel, 0, 1);

            var buttonBar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            applyButton = new Button { Text = "Apply Selected Layers", AutoSize = true, Padding = new Padding(8, 4, 8, 4) };
            restoreButton = new Button { Text = "Restore Selected Layers", AutoSize = true, Padding = new Padding(8, 4, 8, 4) };
            // DialogResult together with CancelButton below lets Escape or this button close the
            // dialog. Either way the close still passes through the FormClosing guard.
            var closeButton = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel, Padding = new Padding(8, 4, 8, 4) };
            applyButton.Click += (s, e) => RunThemeAction(false);
            restoreButton.Click += (s, e) => RunThemeAction(true);
            buttonBar.Controls.Add(applyButton);
            buttonBar.Controls.Add(restoreButton);
            buttonBar.Controls.Add(closeButton);
            layout.Controls.Add(buttonBar, 0, 2);

            statusBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, AccessibleName = "Theme operation output", Text = "Ready." };
            layout.Controls.Add(statusBox, 0, 3);
            Controls.Add(layout);
            CancelButton = closeButton;
            ThemeSurface.Style(this);
            // As in the setup wizard, closing waits for a running operation.
            FormClosing += (sender, e) => {
                // Cancelling the close while busy keeps the form alive, so the continuation in
                // RunThemeAction still has a window to report into.
                if (busy) {
                    e.Cancel = true;
                    statusBox.AppendText(Environment.NewLine + "Please wait for the current operation to finish.");
                }
            };
        }

        /// <summary>
        /// A complete package holds the install script and the wallpaper catalog.
        /// </summary>
        internal static bool IsCompletePackageDirectory(string directory)
        {
            // Both files must exist under the folder. Null, empty or whitespace paths fail before
            // any file is checked.
            return !string.IsNullOrWhiteSpace(directory) &&
                File.Exists(Path.Combine(directory, "scripts", "Install-CrimsonObsidianRotation.ps1")) &&
                File.Exists(Path.Combine(directory, "wallpaper-sets", "catalog.json"));
        }

        /// <summary>
        /// The explicit folder wins; otherwise the complete one of the installer's recorded
        /// SourceRoot and ProjectRoot, or null when neither is.
        /// </summary>
        internal static string ResolveInitialSourceRoot(string stateRoot, string explicitDirectory)
        {
            // An explicit folder is returned as given, without the completeness check;
            // RunThemeAction checks it on each click.
            if (!string.IsNullOrWhiteSpace(explicitDirectory)) return explicitDirectory;
            try {
                // A missing or unparsable theme-source.json throws and lands in the catch, and so
                // does a JSON null that yields a null record; each of these resolves to null.
                // Example: if SourceRoot lacks catalog.json but ProjectRoot is complete,
                // ProjectRoot is returned.
                ThemeSourceRecord record = new JavaScriptSerializer().Deserialize<ThemeSourceRecord>(File.ReadAllText(Path.Combine(stateRoot, "theme-source.json")));
                if (IsCompletePackageDirectory(record.SourceRoot)) return record.SourceRoot;
                if (IsCompletePackageDirectory(record.ProjectRoot)) return record.ProjectRoot;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Toggles the flag together with every input control, so the enabled state and the close
        /// guard agree. The Close button stays enabled and relies on the FormClosing handler.
        /// </summary>
        private void SetBusy(bool value) {
            busy = value; applyButton.Enabled = !value; restoreButton.Enabled = !value;
            foreach (CheckBox check in layerChecks) check.Enabled = !value;
        }

        private void RunThemeAction(bool restore) {
            // A click while a run is under way is ignored.
            if (busy) return;
            if (!IsCompletePackageDirectory(packageRoot)) {
                statusBox.Text = "Could not locate the Crimson Obsidian scripts and catalog at: " + packageRoot;
                return;
            }
            // The check is keyed on the state folder, the same one the tray passes when it defers
            // wallpaper changes.
            if (ThemeOperation.IsRunning(stateRoot)) {
                statusBox.Text = "Another theme operation is running. Try again when it finishes.";
                return;
            }
            var layers = new List<string>();
            // Only checked layers are sent. With none checked, the command carries an empty @()
            // array.
            for (int i = 0; i < LayerNames.Length; i++) if (layerChecks[i].Checked) layers.Add(LayerNames[i]);
            string applyScript = Path.Combine(packageRoot, "scripts", "Apply-CrimsonObsidian.ps1");
            // Apply maps to Mode 'Stable' and Restore to Mode 'Restore'. With Desktop and Sounds
            // checked and Restore clicked, the command is the call operator, the quoted script
            // path, -Mode 'Restore' and -Layers @( quoted Desktop, quoted Sounds ). The path and
            // each name go through SetupWizardForm.Quote.
            string command = "& " + SetupWizardForm.Quote(applyScript) + " -Mode " + (restore ? "'Restore'" : "'Stable'") + " -Layers @(" + string.Join(",", layers.ConvertAll(new Converter<string,string>(SetupWizardForm.Quote)).ToArray()) + ")";
            statusBox.Text = (restore ? "Restoring" : "Applying") + " theme layers (" + string.Join(", ", layers.ToArray()) + ")...";
            // Busy is set on the UI thread before the task starts, so the close guard covers the
            // whole run.
            SetBusy(true);
            // Runs with an infinite timeout and no cancellation, so the dialog waits for the
            // script however long it takes. The continuation is marshalled back to the UI context
            // captured here.
            Task.Factory.StartNew(() => TrayApplicationContext.RunPowerShell(SetupWizardForm.PowerShellArguments(command), Timeout.Infinite, CancellationToken.None)).ContinueWith(task => {
                // If the form was disposed meanwhile, touching its controls would throw, so the
                // result is dropped.
                if (IsDisposed) return;
                SetBusy(false);
                // A fault here means RunPowerShell itself threw, for example when the process
                // could not start. The innermost exception's message is shown.
                if (task.IsFaulted) {
                    statusBox.Text = "Operation failed: " + task.Exception.GetBaseException().Message;
                    return;
                }
                ProcessRunResult result = task.Result;
                // Exit code 0 gives the success line and any other code is reported. The script's
                // output and error text follow after a blank line, trimmed so that empty streams
                // add nothing.
                statusBox.Text = (result.ExitCode == 0 ? (restore ? "Theme layers restored." : "Theme layers applied.") : "Operation did not complete cleanly (exit code " + result.ExitCode + ").") +
                    Environment.NewLine + Environment.NewLine + (result.Output + Environment.NewLine + result.Error).Trim();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
