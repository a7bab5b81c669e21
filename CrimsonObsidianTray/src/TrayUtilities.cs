/*
 * Supports a tray wallpaper program and its setup window. It lists monitors through the desktop
 * wallpaper COM interface and applies a dark color scheme to a control tree. It reads and rewrites
 * one-entry-per-line preference files under a named mutex, and writes JSON through a swap that
 * leaves a backup it can recover from. It also builds rotation request records and tracks rotation
 * health. The setup form turns the user's choices into a PowerShell command, runs it hidden on a
 * worker task, then reports the exit code and output back on the UI thread. ThemeOperation decides
 * whether a recorded process id still names the process that started a theme operation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Web.Script.Serialization;
using System.Threading;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using System.Text;

namespace CrimsonObsidian {
    /// <summary>
    /// One monitor as the wallpaper interface reports it. Path is the device path string for that
    /// interface, and ToString returns Label so list and combo boxes show the label.
    /// </summary>
    internal sealed class DisplayTarget {
        internal string Path; internal string Label; internal Rectangle Bounds;
        public override string ToString() { return Label; }
        /// <summary>
        /// Asks for the monitor count, then each index's path and rectangle, and keeps only
        /// rectangles with positive width and height. Labels use the interface index plus one, so a
        /// skipped monitor leaves a gap: if index 1 has zero size, the labels read "Display 1" and
        /// "Display 3".
        /// </summary>
        internal static List<DisplayTarget> Enumerate() {
            var targets = new List<DisplayTarget>();
            IDesktopWallpaper desktop = (IDesktopWallpaper)new DesktopWallpaper();
            // The finally releases the COM reference even when a call in the loop throws; the
            // exception then propagates and the partly filled list is discarded.
            try {
                uint count = desktop.GetMonitorDevicePathCount();
                for (uint i=0;i<count;i++) {
                    string path = desktop.GetMonitorDevicePathAt(i);
                    DisplayRect r = desktop.GetMonitorRect(path);
                    if (r.Right<=r.Left || r.Bottom<=r.Top) continue;
                    // Example: index 1 with left 1920, top 0, right 4480, bottom 1440 gives
                    // "Display 2: 2560 × 1440, position (1920, 0)", and Bounds has the same width
                    // and height.
                    targets.Add(new DisplayTarget { Path=path, Bounds=Rectangle.FromLTRB(r.Left,r.Top,r.Right,r.Bottom), Label="Display " + (i + 1) + ": " + (r.Right-r.Left) + " × " + (r.Bottom-r.Top) + ", position (" + r.Left + ", " + r.Top + ")" });
                }
            } finally { if (Marshal.IsComObject(desktop)) Marshal.ReleaseComObject(desktop); }
            return targets;
        }
    }
    internal static class ThemeSurface {
        /// <summary>
        /// Sets the base dark colors, overrides the background for text, list and combo boxes, and
        /// gives buttons a flat dark red look. It then recurses into every child, so only controls
        /// already in the tree at call time are styled.
        /// </summary>
        internal static void Style(Control control) {
            control.BackColor = Color.FromArgb(11,11,14); control.ForeColor = Color.FromArgb(225,225,232);
            if (control is TextBox || control is ListBox || control is ComboBox) control.BackColor = Color.FromArgb(28,28,34);
            Button b = control as Button; if (b != null) { b.FlatStyle = FlatStyle.Flat; b.BackColor = Color.FromArgb(74,9,13); }
            foreach (Control child in control.Controls) Style(child);
        }
    }
    internal static class PreferenceFile {
        /// <summary>
        /// A missing file yields an empty set. Lines are trimmed, and blank lines and lines
        /// starting with # are dropped. Matching ignores case, so "Set-01" and "set-01" are one
        /// entry.
        /// </summary>
        internal static HashSet<string> Read(string path) { return new HashSet<string>(File.Exists(path) ? File.ReadAllLines(path).Select(s=>s.Trim()).Where(s=>s.Length>0 && !s.StartsWith("#")) : Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase); }
        /// <summary>
        /// Runs read, edit, write while holding a named mutex. The "Local\" prefix scopes that
        /// mutex to the current Windows session. It never waits for the mutex: when another holder
        /// has it, an IOException tells the caller to retry.
        /// </summary>
        internal static void Update(string path,Action<HashSet<string>> edit, string mutexName="Local\\CrimsonObsidianWallpaperRotation") {
            using(Mutex mutex=new Mutex(false,mutexName)){
                bool acquired=false;
                // An abandoned mutex means the last holder ended without releasing it; ownership
                // passes to this thread, so it counts as acquired. ReleaseMutex runs only when
                // ownership was actually gained.
                try{ try{acquired=mutex.WaitOne(0);}catch(AbandonedMutexException){acquired=true;} if(!acquired)throw new IOException("A wallpaper change or installation is running. Please retry when it finishes.");
                    // The edit changes the set in place. If it throws, Write is skipped and the
                    // file stays as it was.
                    HashSet<string> values=Read(path); edit(values); Write(path,values);
                } finally { if(acquired)mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Writes entries sorted case-insensitively, one per line with a trailing newline, as UTF-8
        /// without a byte order mark. An empty set writes a file holding just a newline, which Read
        /// turns back into an empty set.
        /// </summary>
        internal static void Write(string path,IEnumerable<string> values) {
            // GetFullPath comes first because a bare file name has an empty directory part, and
            // CreateDirectory rejects an empty string.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // A GUID suffix keeps concurrent writers apart, and CreateNew fails rather than
            // overwrite an existing pending file.
            string pending=path+".pending-"+Guid.NewGuid().ToString("N");
            try {
                byte[] data=new UTF8Encoding(false).GetBytes(string.Join(Environment.NewLine,values.OrderBy(s=>s,StringComparer.OrdinalIgnoreCase).ToArray())+Environment.NewLine);
                // Flush(true) pushes the bytes to disk before the swap, so the replaced file never
                // points at unwritten data.
                using(FileStream s=new FileStream(pending,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){s.Write(data,0,data.Length);s.Flush(true);}
                // File.Replace with a null backup swaps in the new contents without keeping the
                // old ones. The finally deletes the pending file only if the replace or move did
                // not consume it.
                if(File.Exists(path))File.Replace(pending,path,null); else File.Move(pending,path);
            } finally { if(File.Exists(pending))File.Delete(pending); }
        }
    }
    internal static class AtomicJsonFile {
        /// <summary>
        /// Writes through a pending sibling file, then swaps it in and keeps the previous file as
        /// path.bak, so an interrupted write leaves a readable copy behind.
        /// </summary>
        internal static void WriteAllText(string path,string json) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string pending=path+".pending-"+Guid.NewGuid().ToString("N");
            try {
                File.WriteAllText(pending,json,new UTF8Encoding(false));
                // The previous contents become path.bak, overwriting any older backup; the very
                // first write has nothing to replace and so leaves no .bak.
                if(File.Exists(path))File.Replace(pending,path,path+".bak"); else File.Move(pending,path);
            } finally { if(File.Exists(pending))File.Delete(pending); }
        }
        /// <summary>
        /// Takes the file, else its .bak when the file is missing or fails isValid. Neither valid
        /// is an error.
        /// </summary>
        internal static string ReadAllTextWithRecovery(string path,Func<string,bool> isValid) {
            // The main file is always tried first, and the backup only when the main file is
            // missing or fails isValid. A read exception, such as a locked file, propagates
            // instead of falling back.
            foreach(string candidate in new[] { path, path+".bak" }) {
                if(!File.Exists(candidate))continue;
                string text=File.ReadAllText(candidate);
                if(isValid(text))return text;
            }
            throw new InvalidDataException("Neither "+path+" nor its backup holds valid data.");
        }
    }
    /// <summary>
    /// Mutable holder for the Library window's playback text and flags.
    /// </summary>
    internal sealed class LibraryPlaybackState { internal string Current; internal string Status; internal string Countdown; internal bool Paused, Busy; }
    /// <summary>
    /// Public properties are what JavaScriptSerializer writes in ToJson, so these five become the
    /// JSON fields.
    /// </summary>
    internal sealed class RotationRequest {
        public string RequestId { get; set; }
        public string Trigger { get; set; }
        public string Action { get; set; }
        public string RequestedSet { get; set; }
        public string RequestedAt { get; set; }
        /// <summary>
        /// previous outranks set; otherwise a null or empty set means "Next" and any other set
        /// means "Apply". Create("Tray","set-04",true) gives "Previous" but still records "set-04".
        /// RequestedAt uses round-trip format, which for local time includes the UTC offset.
        /// </summary>
        internal static RotationRequest Create(string trigger,string set,bool previous) { return new RotationRequest{RequestId=Guid.NewGuid().ToString("N"),Trigger=trigger,Action=previous?"Previous":(string.IsNullOrEmpty(set)?"Next":"Apply"),RequestedSet=set,RequestedAt=DateTime.Now.ToString("o",CultureInfo.InvariantCulture)}; }
        internal string ToJson() { return new JavaScriptSerializer().Serialize(this); }
    }
    internal static class RotationHealth {
        /// <summary>
        /// Handles records where an unavailable desktop was stored as an error, matched by outcome
        /// "Unavailable" or by that exact message. The error time and text move into the waiting
        /// fields and the error fields are cleared. The outcome is renamed only when it was
        /// "Unavailable", so a "Failure" outcome carrying that message keeps "Failure".
        /// </summary>
        internal static void MigrateLegacyWaiting(TrayHealthRecord health) {
            if (health.LastOutcome != "Unavailable" && health.LastError != "The configured desktop is not currently available.") return;
            health.LastWaitingAt = health.LastErrorAt; health.LastWaitingReason = health.LastError; health.LastErrorAt = null; health.LastError = null;
            if (health.LastOutcome == "Unavailable") health.LastOutcome = "Waiting";
        }
        /// <summary>
        /// Doubling backoff capped at 30 minutes. Attempt 1 or less gives 1, 2 gives 2, 3 gives 4,
        /// 4 gives 8 and 5 gives 16. From 6 up the shift stops at 5, giving 32, which the outer Min
        /// lowers to 30. Capping the shift also keeps large attempt counts from overflowing.
        /// </summary>
        internal static int RetryMinutes(int attempt) { return Math.Min(30, 1 << Math.Min(Math.Max(0,attempt-1),5)); }
        /// <summary>
        /// Each helper sets the outcome plus its own timestamp fields only. Waiting and Success
        /// leave LastError and LastErrorAt in place, so an earlier error stays visible next to a
        /// newer outcome.
        /// </summary>
        internal static void Waiting(TrayHealthRecord health,string message) { health.LastOutcome="Waiting"; health.LastWaitingAt=DateTime.Now.ToString("o",CultureInfo.InvariantCulture); health.LastWaitingReason=message; }
        internal static void Success(TrayHealthRecord health) { health.LastOutcome="Success"; health.LastSuccessAt=DateTime.Now.ToString("o",CultureInfo.InvariantCulture); }
        internal static void Failure(TrayHealthRecord health,string message) { health.LastOutcome="Failure"; health.LastErrorAt=DateTime.Now.ToString("o",CultureInfo.InvariantCulture); health.LastError=message; }
    }
    /// <summary>
    /// First-run window that builds one PowerShell command from the radio and check choices and
    /// runs it. While the command runs, every input and button is locked and the form cannot close.
    /// </summary>
    internal sealed class SetupWizardForm : Form {
        private readonly string stateRoot;
        private readonly string packageRoot;
        private readonly RadioButton libraryOnlyRadio;
        private readonly RadioButton fullThemeRadio;
        private readonly CheckBox terminalCheck;
        private readonly CheckBox soundsCheck;
        private readonly CheckBox iconsCheck;
        private readonly CheckBox startupCheck;
        private readonly CheckBox launchLibraryCheck;
        private readonly Button installButton;
        private readonly Button themeSettingsButton;
        private readonly Button uninstallButton;
        private readonly TextBox statusBox;
        /// <summary>
        /// True from SetBusy(true) until the continuation runs. It makes RunSetupAction return at
        /// once, cancels form closing, and keeps the layer checkboxes disabled.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Both roots are fixed here, so the package folder is resolved once per window. With no
        /// state directory given, it uses "Crimson Obsidian" under the local application data
        /// folder.
        /// </summary>
        internal SetupWizardForm(string stateDirectory = null, string projectDirectory = null)
        {
            stateRoot = stateDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Crimson Obsidian");
            packageRoot = ResolveSetupPackageRoot(stateRoot, projectDirectory);
            Text = "Crimson Obsidian — Windows 11 Setup & Theme Manager";
            Size = new Size(780, 680);
            MinimumSize = new Size(680, 620);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10f);

            // Six rows: header, install choice, theme layers, rotation options, a fixed 48-pixel
            // button bar, and the status box filling the remaining height.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(22),
                ColumnCount = 1,
                RowCount = 6
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var headerPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 12) };
            var eyebrow = new Label { AutoSize = true, Text = "CRIMSON OBSIDIAN · WINDOWS 11 NATIVE EDITION (v1.2.0)", Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(255, 42, 68), Margin = new Padding(0,0,0,4) };
            var title = new Label { AutoSize = true, Text = "53-Chapter Visual Story & Reversible Desktop Theme", Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold), Margin = new Padding(0,0,0,6) };
            var subtitle = new Label { AutoSize = true, MaximumSize = new Size(710, 0), Text = "Standard-user Windows 11 installation (no administrator prompt required). Automatically adapts to 1, 2, 3, or 4 displays and copies its runtime into %LOCALAPPDATA% so you can delete the downloaded folder after setup." };
            headerPanel.Controls.Add(eyebrow);
            headerPanel.Controls.Add(title);
            headerPanel.Controls.Add(subtitle);
            layout.Controls.Add(headerPanel, 0, 0);

            var choicePanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0,4,0,8) };
            libraryOnlyRadio = new RadioButton { AutoSize = true, Checked = true, Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold), Text = "Install Wallpaper Library & Story Rotation Only (Recommended for trying it out)", AccessibleName = "Install Wallpaper Library and Story Rotation Only" };
            var libraryOnlyInfo = new Label { AutoSize = true, MaximumSize = new Size(690, 0), Margin = new Padding(26, 0, 0, 10), Text = "Installs all 53 chapters (212 high-resolution panels), the system tray controller, and the Start Menu Wallpaper Library shortcut without altering Windows system colors, sounds, cursors, or Windows Terminal." };
            fullThemeRadio = new RadioButton { AutoSize = true, Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold), Text = "Install Full Native Crimson Obsidian Theme + Wallpaper Library", AccessibleName = "Install Full Native Crimson Obsidian Theme and Wallpaper Library" };
            var fullThemeInfo = new Label { AutoSize = true, MaximumSize = new Size(690, 0), Margin = new Padding(26, 0, 0, 6), Text = "Applies the obsidian & crimson Windows 11 dark palette, automatic pre-install backup, Wallpaper Library, and the optional native layers selected below:" };
            choicePanel.Controls.Add(libraryOnlyRadio);
            choicePanel.Controls.Add(libraryOnlyInfo);
            choicePanel.Controls.Add(fullThemeRadio);
            choicePanel.Controls.Add(fullThemeInfo);
            layout.Controls.Add(choicePanel, 0, 1);

            var layerPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(26, 0, 0, 6) };
            // The layer boxes start disabled because the library-only radio starts checked;
            // radioChanged and SetBusy enable them.
            terminalCheck = new CheckBox { AutoSize = true, Checked = true, Enabled = false, Text = "Windows Terminal color scheme (Crimson Obsidian)" };
            soundsCheck = new CheckBox { AutoSize = true, Checked = true, Enabled = false, Text = "Native Windows event sounds (6 subtle obsidian & chime WAV cues)" };
            iconsCheck = new CheckBox { AutoSize = true, Checked = true, Enabled = false, Text = "Custom obsidian folder icon and precision cursor set" };
            layerPanel.Controls.Add(terminalCheck);
            layerPanel.Controls.Add(soundsCheck);
            layerPanel.Controls.Add(iconsCheck);
            layout.Controls.Add(layerPanel, 0, 2);

            // Both radios fire CheckedChanged on each switch, one unchecking and one checking.
            // Either call computes the same state, so running twice is harmless.
            EventHandler radioChanged = (s, e) => {
                bool full = fullThemeRadio.Checked;
                terminalCheck.Enabled = full && !busy;
                soundsCheck.Enabled = full && !busy;
                iconsCheck.Enabled = full && !busy;
            };
            libraryOnlyRadio.CheckedChanged += radioChanged;
            fullThemeRadio.CheckedChanged += radioChanged;

            var rotationPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0,4,0,8) };
            startupCheck = new CheckBox { AutoSize = true, Checked = true, Text = "Start wallpaper rotation in the system tray automatically when I sign in" };
            launchLibraryCheck = new CheckBox { AutoSize = true, Checked = true, Text = "Open the Wallpaper Library window as soon as installation completes" };
            rotationPanel.Controls.Add(startupCheck);
            rotationPanel.Controls.Add(launchLibraryCheck);
            layout.Controls.Add(rotationPanel, 0, 3);

            var buttonBar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            installButton = new Button { Text = "Install Selected Experience", AutoSize = true, Padding = new Padding(10,4,10,4), Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold) };
            themeSettingsButton = new Button { Text = "Advanced Theme Settings...", AutoSize = true, Padding = new Padding(8,4,8,4) };
            uninstallButton = new Button { Text = "Restore && Uninstall...", AutoSize = true, Padding = new Padding(8,4,8,4) };
            installButton.Click += (s, e) => RunSetupAction(false);
            // Modal dialog sharing this window's state and package roots; the using block disposes
            // it after it closes.
            themeSettingsButton.Click += (s, e) => {
                using (var manager = new ThemeManagerForm(stateRoot, packageRoot))
                    manager.ShowDialog(this);
            };
            uninstallButton.Click += (s, e) => RunSetupAction(true);
            buttonBar.Controls.Add(installButton);
            buttonBar.Controls.Add(themeSettingsButton);
            buttonBar.Controls.Add(uninstallButton);
            layout.Controls.Add(buttonBar, 0, 4);

            statusBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, AccessibleName = "Setup status output", Text = "Ready. Package source: " + packageRoot };
            layout.Controls.Add(statusBox, 0, 5);

            Controls.Add(layout);
            // Styled after the whole layout is attached, so the recursion reaches every control
            // built above.
            ThemeSurface.Style(this);
            // Closing is refused while a script runs, so the window stays open until the result
            // can be shown.
            FormClosing += (sender, e) => {
                if (busy) {
                    e.Cancel = true;
                    statusBox.AppendText(Environment.NewLine + "Please wait for the current operation to finish.");
                }
            };
        }

        /// <summary>
        /// An explicit directory wins; otherwise the executable's folder, then its parent, then the
        /// working folder is used if it holds a complete package, and finally the remembered
        /// source root. Path errors during the probe fall through to that last choice.
        /// </summary>
        internal static string ResolveSetupPackageRoot(string stateRoot, string explicitDirectory)
        {
            if (!string.IsNullOrWhiteSpace(explicitDirectory)) return explicitDirectory;
            try
            {
                // GetParent returns null at a drive root, and the empty string then stands in as
                // the parent to probe.
                string executableDirectory = Path.GetDirectoryName(Application.ExecutablePath) ?? "";
                DirectoryInfo parent = Directory.GetParent(executableDirectory);
                string parentDirectory = parent == null ? "" : parent.FullName;
                if (ThemeManagerForm.IsCompletePackageDirectory(executableDirectory)) return executableDirectory;
                if (ThemeManagerForm.IsCompletePackageDirectory(parentDirectory)) return parentDirectory;
                if (ThemeManagerForm.IsCompletePackageDirectory(Environment.CurrentDirectory)) return Environment.CurrentDirectory;
            }
            catch { }
            return ThemeManagerForm.ResolveInitialSourceRoot(stateRoot, null);
        }

        /// <summary>
        /// Builds a PowerShell single-quoted literal. Nothing inside expands, and an embedded quote
        /// is doubled: a folder named Team's files becomes 'Team''s files', and null becomes ''.
        /// </summary>
        internal static string Quote(string value) { return "'" + (value ?? "").Replace("'", "''") + "'"; }

        /// <summary>
        /// Stop makes any script error throw into the catch, which prints the message and exits
        /// with code 1 so the caller reports failure instead of a false success.
        /// </summary>
        internal static string PowerShellArguments(string command) {
            // Silencing progress keeps progress records out of the redirected output shown in the
            // status box.
            string wrapped = "$ErrorActionPreference = 'Stop'; $ProgressPreference = 'SilentlyContinue'; " +
                "try { " + command + " } catch { Write-Output $_.Exception.Message; exit 1 }";
            // EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the command never needs command-line quoting. Bypass applies only to this process,
            // and NoProfile skips the user's profile scripts.
            return "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(wrapped));
        }

        /// <summary>
        /// Recomputes every enabled state. The layer boxes follow the same rule as radioChanged, so
        /// unlocking restores them correctly for whichever radio is checked.
        /// </summary>
        private void SetBusy(bool value) {
            busy = value; installButton.Enabled = !value; themeSettingsButton.Enabled = !value; uninstallButton.Enabled = !value;
            libraryOnlyRadio.Enabled = !value; fullThemeRadio.Enabled = !value;
            terminalCheck.Enabled = !value && fullThemeRadio.Checked; soundsCheck.Enabled = !value && fullThemeRadio.Checked; iconsCheck.Enabled = !value && fullThemeRadio.Checked;
            startupCheck.Enabled = !value; launchLibraryCheck.Enabled = !value;
        }

        /// <summary>
        /// Checks the package, asks for confirmation when uninstalling, and builds the command. It
        /// then locks the UI, runs PowerShell on a worker task and handles the result on the UI
        /// thread. Every early return happens before SetBusy(true), so nothing is left locked.
        /// </summary>
        private void RunSetupAction(bool uninstall) {
            if (busy) return;
            // Checked on every click, since the package folder may have been moved or deleted
            // after the window opened.
            if (!ThemeManagerForm.IsCompletePackageDirectory(packageRoot)) {
                statusBox.Text = "Could not locate the Crimson Obsidian scripts and catalog at: " + packageRoot;
                return;
            }

            // Stays false for uninstall, so no Library launch follows it.
            bool openLibraryAfter = false;
            string command;
            if (uninstall) {
                string question = "Restore any active Crimson Obsidian Windows layers and completely uninstall the Wallpaper Library, shortcuts, and installed wallpaper sets?";
                if (MessageBox.Show(this, question, "Confirm Restore & Uninstall", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
                string uninstallScript = Path.Combine(packageRoot, "scripts", "Uninstall-CrimsonObsidian.ps1");
                command = "& " + Quote(uninstallScript);
                statusBox.Text = "Restoring previous Windows settings and uninstalling Crimson Obsidian...";
            }
            else if (libraryOnlyRadio.Checked) {
                string installer = Path.Combine(packageRoot, "scripts", "Install-CrimsonObsidianRotation.ps1");
                string rotateScript = Path.Combine(stateRoot, "rotation", "Rotate-CrimsonObsidianWallpapers.ps1");
                string skipStartupArg = startupCheck.Checked ? "" : " -SkipStartupShortcut";
                // Runs the installer, then applies set-01 once through the rotation script in the
                // state directory if it exists. Under the Stop preference, an installer failure
                // jumps to the catch and skips the rotation step.
                command = "& " + Quote(installer) + skipStartupArg + "; if (Test-Path -LiteralPath " + Quote(rotateScript) + ") { & " + Quote(rotateScript) + " -WallpaperSet 'set-01' -Manual }";
                openLibraryAfter = launchLibraryCheck.Checked;
                statusBox.Text = "Installing Wallpaper Library, 53 story chapters, and self-contained runtime...";
            }
            else {
                var layers = new List<string> { "Desktop", "Rotation" };
                if (terminalCheck.Checked) layers.Add("Terminal");
                if (soundsCheck.Checked) layers.Add("Sounds");
                if (iconsCheck.Checked) layers.Add("IconsCursors");
                string applyScript = Path.Combine(packageRoot, "scripts", "Apply-CrimsonObsidian.ps1");
                // With Terminal and Sounds checked this yields
                // @('Desktop','Rotation','Terminal','Sounds'); Desktop and Rotation are always
                // included.
                string layerArray = "@(" + string.Join(",", layers.ConvertAll(new Converter<string,string>(Quote)).ToArray()) + ")";
                // When sign-in start is unchecked, a tray shortcut in the user's Startup folder is
                // removed after the apply script finishes.
                string extraCleanup = startupCheck.Checked ? "" : "; $sc = Join-Path ([Environment]::GetFolderPath('Startup')) 'Crimson Obsidian Tray.lnk'; if (Test-Path -LiteralPath $sc) { Remove-Item -LiteralPath $sc -Force }";
                command = "& " + Quote(applyScript) + " -Mode 'Stable' -WallpaperSet 'set-01' -Layers " + layerArray + " -SkipValidation" + extraCleanup;
                openLibraryAfter = launchLibraryCheck.Checked;
                statusBox.Text = "Applying native Crimson Obsidian theme layers (" + string.Join(", ", layers.ToArray()) + ")...";
            }

            // UseShellExecute must be false for the output streams to be redirected, and
            // CreateNoWindow keeps the console hidden.
            var startInfo = new ProcessStartInfo(
                TrayApplicationContext.PowerShellPath,
                PowerShellArguments(command)) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            SetBusy(true);
            Task.Factory.StartNew(() => {
                using (var process = Process.Start(startInfo)) {
                    // Both streams are drained asynchronously before WaitForExit, so a full pipe
                    // cannot stall the child while this task waits on it.
                    Task<string> output = process.StandardOutput.ReadToEndAsync();
                    Task<string> errors = process.StandardError.ReadToEndAsync();
                    process.WaitForExit();
                    string text = (output.Result + Environment.NewLine + errors.Result).Trim();
                    return new { ExitCode = process.ExitCode, Output = text };
                }
            }).ContinueWith(task => {
                // The window may have been disposed while the script ran; then there is nothing
                // left to update.
                if (IsDisposed) return;
                SetBusy(false);
                // A fault here comes from the worker task itself, for example Process.Start
                // failing to launch PowerShell, not from a script error.
                if (task.IsFaulted) {
                    statusBox.Text = "Operation failed: " + task.Exception.GetBaseException().Message;
                    return;
                }
                var result = task.Result;
                if (result.ExitCode == 0) {
                    statusBox.Text = (uninstall ? "Uninstall completed successfully." : "Installation completed successfully.") + Environment.NewLine + Environment.NewLine + result.Output;
                    // The display step of the first-run wizard comes before the Library opens.
                    if (!uninstall) using (var mapping = new DisplayMappingForm(stateRoot, null, true)) mapping.ShowDialog(this);
                    if (openLibraryAfter) {
                        string libraryExe = Path.Combine(stateRoot, "rotation", "CrimsonObsidianTray.exe");
                        if (File.Exists(libraryExe)) {
                            // Launch errors are ignored; the success text is already shown.
                            try { Process.Start(libraryExe, "--library"); } catch { }
                        }
                    }
                }
                else {
                    statusBox.Text = "Operation did not complete cleanly (exit code " + result.ExitCode + ")." + Environment.NewLine + Environment.NewLine + result.Output;
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    internal sealed class ThemeSourceRecord { public string ProjectRoot {get;set;} public string SourceRoot {get;set;} }
    internal sealed class ThemeOperationRecord { public int ProcessId {get;set;} public string StartedAt {get;set;} }
    internal static class ThemeOperation {
        /// <summary>
        /// Returns true only when the record file parses, the recorded process still runs, and that
        /// process's start time is within one second of StartedAt. The time check rejects a reused
        /// process id: a record from 10:00:00.4 matches a process started at 10:00:00.9, but not
        /// one started hours later. Any parse error, missing process or access error gives false.
        /// </summary>
        internal static bool IsRunning(string stateRoot) {
            string path=Path.Combine(stateRoot,"theme-operation.json");
            if(!File.Exists(path))return false;
            try{
                ThemeOperationRecord record=new JavaScriptSerializer().Deserialize<ThemeOperationRecord>(File.ReadAllText(path));
                using(var p=Process.GetProcessById(record.ProcessId)){return !p.HasExited && Math.Abs((p.StartTime.ToUniversalTime()-DateTime.Parse(record.StartedAt).ToUniversalTime()).TotalSeconds)<1;}
            }catch{return false;}
        }
    }
}
