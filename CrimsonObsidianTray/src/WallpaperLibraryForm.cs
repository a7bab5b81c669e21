/*
 * Shows the installed wallpaper sets as cards. The user can filter them, switch each set's enabled
 * and favorite flags, edit per-monitor exclusions and rotation settings, and apply a set or step
 * back through history through the callbacks passed to the constructor. A load runs on a worker
 * task. It reads the catalog, checks that each set folder holds the four required images at the
 * right sizes, and builds a four-panel preview, reusing an on-disk PNG cache and an in-memory
 * thumbnail cache. The results return to the UI thread, where a generation counter discards any
 * that are stale. The loading, in-flight action and tray-busy flags gate every control, and
 * SynchronizePlayback rereads the preference files whenever their timestamps or sizes change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace CrimsonObsidian
{
    /// <summary>
    /// Everything here runs on the UI thread except LoadLibraryData and the validation and preview
    /// methods it calls. Those share only thumbnailCache, guarded by its own lock, and the
    /// preference lists, read under preferenceGate.
    /// </summary>
    internal sealed class WallpaperLibraryForm : Form
    {
        /// <summary>
        /// The order here is load-bearing. PhysicalPanelBounds returns rectangles in this same
        /// order and BuildPhysicalContactSheet pairs them by index. ValidateSet checks each entry's
        /// filename and exact pixel size. UpdateEligibility builds exclusion keys from HardwareId
        /// and Filename, and GetMonitorRole repeats the Role text for each HardwareId.
        /// </summary>
        internal static readonly MonitorArtwork[] RequiredArtwork = new MonitorArtwork[] {
            new MonitorArtwork("SAM7089", "DISPLAY1-primary-SAM7089-2560x1440.png", "Primary lower-right", 2560, 1440),
            new MonitorArtwork("ACR03F0", "DISPLAY2-lower-left-ACR03F0-2560x1440.png", "Lower-left", 2560, 1440),
            new MonitorArtwork("BVT623C", "DISPLAY3-upper-left-BVT623C-2560x1440.png", "Upper-left", 2560, 1440),
            new MonitorArtwork("SAM711A", "DISPLAY4-upper-right-SAM711A-3440x1440.png", "Ultrawide upper-right", 3440, 1440)
        };

        private readonly string localRoot;
        /// <summary>
        /// Name of the named mutex passed to every PreferenceFile.Update call, so that this form
        /// and any other holder of the same name do not write the list files at the same time.
        /// </summary>
        private readonly string preferenceMutex;
        /// <summary>
        /// Keyed by set directory, case-insensitively. It is filled from the worker task and
        /// emptied at dispose, so every access takes a lock on the dictionary itself. Each cached
        /// bitmap belongs to the cache, and callers receive copies.
        /// </summary>
        private readonly Dictionary<string, CachedThumbnail> thumbnailCache =
            new Dictionary<string, CachedThumbnail>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Delays re-rendering until typing stops. Every keystroke restarts the 180 ms interval, so
        /// a burst of typing produces one RenderCards call.
        /// </summary>
        private readonly System.Windows.Forms.Timer searchDebounce = new System.Windows.Forms.Timer { Interval = 180 };
        /// <summary>
        /// Cards are kept per set Id and reused across renders while the matching entry in
        /// cardStamps is unchanged. Cards hidden by a filter stay alive here until DisposeSetCards
        /// runs.
        /// </summary>
        private readonly Dictionary<string, Control> cardCache = new Dictionary<string, Control>();
        /// <summary>
        /// Holds, for each set Id, the string of flags its cached card was built from. A null or
        /// different value makes RenderCards dispose that card and build a new one.
        /// </summary>
        private readonly Dictionary<string, string> cardStamps = new Dictionary<string, string>();
        private readonly Label nowPlayingLabel;
        private readonly Button pauseButton;
        private readonly Button nextButton;
        private readonly Action nextAction;
        private readonly Action pauseAction;
        /// <summary>
        /// Joined timestamps and sizes of the six state files as last seen by SynchronizePlayback.
        /// Setting it to null forces the next synchronization to reload everything.
        /// </summary>
        private string stateFingerprint;
        /// <summary>
        /// Busy flag reported by the caller through SynchronizePlayback. While it is set, the same
        /// controls are disabled as during a load or an action.
        /// </summary>
        private bool trayBusy;
        private readonly string setsRoot;
        private readonly string disabledSetsPath;
        private readonly string favoriteSetsPath;
        private readonly string exclusionsPath;
        private readonly string settingsPath;
        private readonly string rotationStatePath;
        private readonly string historyPath;
        private readonly WallpaperSetAction applySet;
        private readonly WallpaperPreviousAction applyPrevious;
        private readonly Action settingsChanged;
        private readonly object preferenceGate = new object();
        /// <summary>
        /// Replaced as a whole on each completed load, and also during the first load as
        /// progressive snapshots arrive. PopulateArcControls, LoadSettingsControls and HasHistory
        /// all read from it.
        /// </summary>
        private IList<WallpaperSetDefinition> catalog = new List<WallpaperSetDefinition>();
        /// <summary>
        /// Holds the validations behind the cards on screen. It owns their preview bitmaps, which
        /// ApplyLoadResult and Dispose free before the list is replaced.
        /// </summary>
        private List<SetValidation> currentResults = new List<SetValidation>();
        private RotationSettings currentSettings;
        /// <summary>
        /// Set while code fills the combo boxes itself, so that their SelectedIndexChanged handlers
        /// do not treat the fill as a user edit and save settings.
        /// </summary>
        private bool suppressSettingsEvents;
        private bool loadInProgress;
        private bool actionInProgress;
        private bool formDisposing;
        /// <summary>
        /// Raised by each new load and by Dispose. A continuation or snapshot callback that still
        /// carries an older value drops its result and frees its bitmaps.
        /// </summary>
        private int loadGeneration;
        private bool exclusionsExpanded;
        private string currentSetId;
        /// <summary>
        /// Belongs to the newest load. The load's continuation disposes it only if no newer load
        /// has replaced it, and Dispose cancels it.
        /// </summary>
        private CancellationTokenSource loadCancellation;
        private Task<LibraryLoadResult> activeLoadTask;
        /// <summary>
        /// The single open detail window, if any. New selections are sent to it rather than opening
        /// a second window.
        /// </summary>
        private WallpaperSetDetailForm detailForm;

        private readonly Font libraryFont = new Font("Segoe UI", 9F);
        private readonly Font headerFont = new Font("Segoe UI Semibold", 17F);
        private readonly Font sectionFont = new Font("Segoe UI Semibold", 9.5F);
        private readonly Font cardTitleFont = new Font("Segoe UI Semibold", 11F);
        private readonly Font badgeFont = new Font("Segoe UI Semibold", 8F);

        private readonly FlowLayoutPanel setFlow;
        private readonly ListBox exclusionsList;
        private readonly Label exclusionsEmpty;
        private readonly Label summaryLabel;
        private readonly Label actionStatusLabel;
        private readonly TextBox searchBox;
        private readonly ComboBox filterBox;
        private readonly ComboBox filterArcBox;
        private readonly ComboBox modeBox;
        private readonly ComboBox storyArcBox;
        private readonly ComboBox intervalBox;
        private readonly Button refreshButton;
        private readonly Button previousButton;
        private readonly Button removeSelectedButton;
        private readonly Button clearExclusionsButton;
        private readonly Button exclusionsToggle;
        private readonly Panel exclusionsHost;

        /// <summary>
        /// Builds the whole layout up front and wires the events. The first load starts from the
        /// Load event, so nothing is read from disk until the form is shown. When stateDirectory or
        /// artworkDirectory is null, a default folder under local application data is used, and
        /// every preference and cache path is derived from the state root.
        /// </summary>
        internal WallpaperLibraryForm(WallpaperSetAction applySetCallback, WallpaperPreviousAction previousCallback, Action settingsChangedCallback, Action nextCallback, Action pauseCallback, string stateDirectory = null, string artworkDirectory = null, string preferenceMutexName = @"Local\CrimsonObsidianWallpaperRotation")
        {
            preferenceMutex = preferenceMutexName;
            nextAction = nextCallback;
            pauseAction = pauseCallback;
            applySet = applySetCallback;
            applyPrevious = previousCallback;
            settingsChanged = settingsChangedCallback;
            localRoot = stateDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Crimson Obsidian");
            setsRoot = artworkDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Themes", "Crimson Obsidian", "wallpaper-sets");
            disabledSetsPath = Path.Combine(localRoot, "disabled-wallpaper-sets.txt");
            favoriteSetsPath = Path.Combine(localRoot, "favorite-wallpaper-sets.txt");
            exclusionsPath = Path.Combine(localRoot, "wallpaper-exclusions.txt");
            settingsPath = Path.Combine(localRoot, "rotation-settings.json");
            rotationStatePath = Path.Combine(localRoot, "rotation-state.json");
            historyPath = Path.Combine(localRoot, "wallpaper-history.json");

            Text = "Crimson Obsidian Wallpaper Library";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(900, 650);
            Size = new Size(1160, 860);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(5, 5, 6);
            ForeColor = Color.FromArgb(205, 205, 210);
            Font = libraryFont;
            // Lets OnLibraryKeyDown see Ctrl+F and Ctrl+R even when a child control such as the
            // search box has focus.
            KeyPreview = true;

            Panel header = new Panel { Dock = DockStyle.Top, Height = 82, BackColor = Color.FromArgb(11, 11, 14) };
            Label title = new Label { Text = "WALLPAPER LIBRARY", ForeColor = Color.FromArgb(245, 72, 84), Font = headerFont, AutoSize = true, Location = new Point(20, 12), AccessibleName = "Wallpaper Library" };
            summaryLabel = new Label { Text = "Loading installed sets...", ForeColor = ForeColor, AutoSize = false, AutoEllipsis = true, Size = new Size(580, 22), Location = new Point(23, 49), AccessibleName = "Library summary" };
            refreshButton = CreateButton("&Refresh", 105);
            refreshButton.AccessibleDescription = "Reload installed wallpaper sets and regenerate changed previews.";
            refreshButton.Click += delegate { LoadLibrary(); };
            Button openSets = CreateButton("Open &folder", 110);
            openSets.AccessibleDescription = "Open the installed wallpaper-set folder in File Explorer.";
            openSets.Click += delegate
            {
                // The path is wrapped in quotes so that a folder containing spaces reaches
                // Explorer as a single argument.
                if (Directory.Exists(setsRoot)) Process.Start("explorer.exe", "\"" + setsRoot + "\"");
            };
            FlowLayoutPanel headerActions = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                Width = 250,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(5, 21, 0, 0),
                BackColor = header.BackColor,
                WrapContents = false
            };
            headerActions.Controls.Add(refreshButton);
            headerActions.Controls.Add(openSets);
            header.Controls.Add(title);
            header.Controls.Add(summaryLabel);
            header.Controls.Add(headerActions);

            FlowLayoutPanel controls = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 92,
                MinimumSize = new Size(0, 92),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                AutoScroll = true,
                WrapContents = true,
                Padding = new Padding(16, 9, 10, 5),
                BackColor = Color.FromArgb(17, 17, 21)
            };
            searchBox = new TextBox
            {
                Width = 175,
                AccessibleName = "Search wallpaper sets",
                TabIndex = 0,
                BackColor = Color.FromArgb(28, 28, 34),
                ForeColor = Color.FromArgb(235, 235, 238),
                BorderStyle = BorderStyle.FixedSingle
            };
            // The timer is stopped before rendering so that a single pause in typing produces
            // exactly one render.
            searchDebounce.Tick += delegate { searchDebounce.Stop(); RenderCards(0); };
            searchBox.TextChanged += delegate
            {
                searchDebounce.Stop();
                searchDebounce.Start();
            };
            filterBox = CreateComboBox(125, "Set status filter");
            // These strings are the case labels in Matches, so the two lists must be changed
            // together.
            filterBox.Items.AddRange(new object[] { "All sets", "Available", "Excluded", "Enabled", "Favorites", "Disabled", "Review", "Archived", "Invalid" });
            filterBox.SelectedIndex = 0;
            filterBox.SelectedIndexChanged += delegate { RenderCards(0); };
            filterArcBox = CreateComboBox(190, "Story arc filter");
            filterArcBox.SelectedIndexChanged += delegate { RenderCards(0); };
            modeBox = CreateComboBox(145, "Rotation mode");
            // The item positions 0, 1 and 2 are what ModeToIndex and IndexToMode map to Shuffle,
            // Story and Arc, and index 2 is the one that enables storyArcBox.
            modeBox.Items.AddRange(new object[] { "Set shuffle", "Story sequence", "Selected arc" });
            modeBox.SelectedIndexChanged += delegate { SaveSettingsFromControls(); };
            storyArcBox = CreateComboBox(195, "Story arc for selected-arc mode");
            storyArcBox.SelectedIndexChanged += delegate { SaveSettingsFromControls(); };
            intervalBox = CreateComboBox(100, "Wallpaper rotation interval");
            // These are the preset choices. SelectInterval appends one extra entry when the saved
            // interval is not among them.
            foreach (int minutes in new[] { 5, 15, 30, 60, 120, 240, 480, 1440 })
                intervalBox.Items.Add(new IntervalOption(minutes));
            intervalBox.SelectedIndexChanged += delegate { SaveSettingsFromControls(); };
            previousButton = CreateButton("&Previous", 105);
            previousButton.AccessibleDescription = "Restore the previous wallpaper assignment from bounded history.";
            // Stays off until a load completes, because HasHistory needs the catalog before it can
            // report anything restorable.
            previousButton.Enabled = false;
            previousButton.Click += delegate { RequestPrevious(); };
            actionStatusLabel = new Label { AutoSize = false, AutoEllipsis = true, Width = 270, Height = 24, Margin = new Padding(9, 7, 0, 0), ForeColor = Color.FromArgb(205, 205, 210), AccessibleName = "Wallpaper action status" };

            AddLabeledControl(controls, "&Search", searchBox);
            AddLabeledControl(controls, "&Show", filterBox);
            AddLabeledControl(controls, "Filter &arc", filterArcBox);
            AddLabeledControl(controls, "&Mode", modeBox);
            AddLabeledControl(controls, "Story &arc", storyArcBox);
            AddLabeledControl(controls, "&Every", intervalBox);
            FlowLayoutPanel playback = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 83,
                Padding = new Padding(18, 6, 8, 4),
                MinimumSize = new Size(0, 83),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                AutoScroll = true,
                BackColor = Color.FromArgb(11, 11, 14)
            };
            nowPlayingLabel = new Label { Width = 500, Height = 60, AutoEllipsis = true, Text = "Now playing", AccessibleName = "Current chapter and rotation health" };
            pauseButton = CreateButton("Pause", 90);
            pauseButton.Click += delegate { if (pauseAction != null) pauseAction(); };
            nextButton = CreateButton("Next", 85);
            nextButton.Click += delegate { if (nextAction != null) nextAction(); };
            Button options = CreateButton("Theme settings", 125);
            options.Click += delegate { using (ThemeManagerForm themeManager = new ThemeManagerForm(null, null)) themeManager.ShowDialog(this); };
            Button displays = CreateButton("Displays", 90);
            displays.Click += delegate
            {
                using (DisplayMappingForm mapping = new DisplayMappingForm(localRoot, null, false))
                    mapping.ShowDialog(this);
            };
            playback.Controls.Add(nowPlayingLabel);
            playback.Controls.Add(pauseButton);
            playback.Controls.Add(previousButton);
            playback.Controls.Add(nextButton);
            playback.Controls.Add(options);
            playback.Controls.Add(displays);
            // Added after the labeled controls, so the status text flows at the end of the filter
            // row.
            controls.Controls.Add(actionStatusLabel);

            // At 31 pixels only the toggle button shows. ToggleExclusions switches between this
            // height and 132 to reveal the list.
            exclusionsHost = new Panel { Dock = DockStyle.Bottom, Height = 31, BackColor = Color.FromArgb(11, 11, 14) };
            exclusionsToggle = new Button
            {
                Dock = DockStyle.Top,
                Height = 31,
                Text = "PER-MONITOR EXCLUSIONS",
                TextAlign = ContentAlignment.MiddleLeft,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                BackColor = Color.FromArgb(11, 11, 14),
                ForeColor = Color.FromArgb(245, 92, 102),
                Font = sectionFont,
                Cursor = Cursors.Hand,
                AccessibleName = "Toggle per-monitor exclusions"
            };
            exclusionsToggle.Click += delegate { ToggleExclusions(); };
            Panel exclusionBody = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 4, 18, 10) };
            exclusionsList = new ListBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(23, 23, 28),
                ForeColor = ForeColor,
                BorderStyle = BorderStyle.FixedSingle,
                AccessibleName = "Per-monitor wallpaper exclusions"
            };
            exclusionsList.SelectedIndexChanged += delegate { UpdateExclusionButtons(); };
            exclusionsEmpty = new Label { Dock = DockStyle.Fill, Text = "No per-monitor exclusions.", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(170, 170, 176), AccessibleName = "No per-monitor exclusions" };
            FlowLayoutPanel exclusionButtons = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 165, FlowDirection = FlowDirection.TopDown, Padding = new Padding(8, 0, 0, 0), WrapContents = false };
            removeSelectedButton = CreateButton("&Remove selected", 145);
            removeSelectedButton.Click += delegate { RemoveSelectedExclusion(); };
            clearExclusionsButton = CreateButton("&Clear all", 145);
            clearExclusionsButton.Click += delegate { ClearAllExclusions(); };
            exclusionButtons.Controls.Add(removeSelectedButton);
            exclusionButtons.Controls.Add(clearExclusionsButton);
            // The list and the empty-state label both fill the same area. LoadExclusions makes
            // exactly one of them visible.
            exclusionBody.Controls.Add(exclusionsList);
            exclusionBody.Controls.Add(exclusionsEmpty);
            exclusionBody.Controls.Add(exclusionButtons);
            exclusionsHost.Controls.Add(exclusionBody);
            exclusionsHost.Controls.Add(exclusionsToggle);

            setFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = BackColor,
                Padding = new Padding(12),
                WrapContents = true,
                AccessibleName = "Wallpaper set cards"
            };
            // WinForms docks the last-added control first. Adding the Fill panel first and the
            // header last therefore gives, from the top, the header, the playback row and the
            // filter row, with the exclusions strip at the bottom and the cards filling what is
            // left.
            Controls.Add(setFlow);
            Controls.Add(exclusionsHost);
            Controls.Add(controls);
            Controls.Add(playback);
            Controls.Add(header);
            Load += delegate { LoadLibrary(); };
            // Card widths depend on the client width, so every resize recomputes them for the
            // current number of columns.
            Resize += delegate { UpdateCardWidths(); };
            KeyDown += OnLibraryKeyDown;
        }

        private void OnLibraryKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+F focuses and selects the search text, and Ctrl+R reloads. Setting Handled
            // stops the key from also reaching the focused control.
            if (e.Control && e.KeyCode == Keys.F) { searchBox.Focus(); searchBox.SelectAll(); e.Handled = true; }
            else if (e.Control && e.KeyCode == Keys.R) { LoadLibrary(); e.Handled = true; }
        }

        /// <summary>
        /// Starts a background load whose continuation runs on the UI thread. LoadLibraryData does
        /// the disk and image work, and ApplyLoadResult swaps the result into the form. Calls made
        /// while a load, an action or disposal is underway are ignored rather than queued.
        /// </summary>
        private void LoadLibrary()
        {
            if (loadInProgress || actionInProgress || formDisposing) return;
            // The detail window holds items from the current load, so it is closed before they are
            // replaced.
            CloseSetDetail();
            loadInProgress = true;
            UpdateInteractionState();
            summaryLabel.Text = "Loading and validating installed sets...";
            // This load's number is captured by both the worker and the continuation, and each
            // compares it with loadGeneration later to find out whether a newer load or Dispose
            // has superseded it.
            int generation = ++loadGeneration;
            // AutoScrollPosition.Y is zero or negative, so its absolute value is the offset to
            // restore once the cards are rebuilt.
            int scroll = Math.Abs(setFlow.AutoScrollPosition.Y);
            var cancellation = new CancellationTokenSource();
            loadCancellation = cancellation;
            var cancellationToken = cancellation.Token;
            // The token is passed to StartNew as well as into the delegate. Cancelling before the
            // task starts marks it Canceled, and cancelling during the run surfaces as an
            // OperationCanceledException from the checks inside.
            Task<LibraryLoadResult> loadTask = Task.Factory.StartNew(delegate { return LoadLibraryData(cancellationToken, generation); }, cancellationToken, TaskCreationOptions.None, TaskScheduler.Default);
            activeLoadTask = loadTask;
            loadTask.ContinueWith(delegate(Task<LibraryLoadResult> completedTask)
            {
                // Clears these fields only if they still point at this load, so a newer load's
                // task and token source are left untouched.
                if (ReferenceEquals(activeLoadTask, completedTask))
                    activeLoadTask = null;
                if (ReferenceEquals(loadCancellation, cancellation))
                {
                    loadCancellation = null;
                    cancellation.Dispose();
                }
                // The busy flag is cleared before the stale check, so the buttons come back even
                // when this result is thrown away.
                loadInProgress = false;
                UpdateInteractionState();
                // When the result is stale or the form is gone, its bitmaps are freed here because
                // nothing else will ever own them.
                if (generation != loadGeneration || IsDisposed || formDisposing)
                {
                    if (completedTask.Status == TaskStatus.RanToCompletion)
                        DisposeLoadResult(completedTask.Result);
                    return;
                }
                // A cancelled load leaves the current cards and summary as they were.
                if (completedTask.IsCanceled)
                    return;
                if (completedTask.IsFaulted)
                {
                    Exception error = completedTask.Exception == null ? null : completedTask.Exception.GetBaseException();
                    summaryLabel.Text = "Library could not be loaded.";
                    actionStatusLabel.Text = error == null ? "Unknown library error." : error.Message;
                    actionStatusLabel.ForeColor = Color.FromArgb(255, 110, 120);
                    return;
                }
                // The result is handed over only when this is still the newest load and the form
                // is alive, so ApplyLoadResult takes ownership of its previews.
                ApplyLoadResult(completedTask.Result, scroll);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Runs on a worker thread. For each catalog entry it validates the folder and derives the
        /// Enabled and Favorite flags from the two preference lists. It returns every validation
        /// with its own preview bitmap, and checks cancellation between sets.
        /// </summary>
        private LibraryLoadResult LoadLibraryData(CancellationToken cancellationToken, int generation)
        {
            IList<WallpaperSetDefinition> loadedCatalog = WallpaperCatalogStore.Load(setsRoot);
            cancellationToken.ThrowIfCancellationRequested();
            HashSet<string> disabled = ReadPreferenceList(disabledSetsPath);
            HashSet<string> favorites = ReadPreferenceList(favoriteSetsPath);
            var loadedResults = new List<SetValidation>();
            // Only the first load, when no cards exist yet, streams sets to the screen one by one.
            // Later reloads keep the old cards until the full result arrives.
            bool loadSnapshots = currentResults.Count == 0;
            try
            {
                foreach (WallpaperSetDefinition definition in loadedCatalog)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string directory = Path.Combine(setsRoot, definition.Id);
                    SetValidation validation = ValidateSet(definition, directory, cancellationToken);
                    // A set is enabled only if it is live, valid and absent from the disabled
                    // list. A favorite must also be enabled, so a favorite entry for a disabled
                    // set is kept in the file but has no effect here.
                    validation.Enabled = definition.IsLive && validation.IsValid && !disabled.Contains(definition.Id);
                    validation.Favorite = definition.IsLive && validation.Enabled && favorites.Contains(definition.Id);
                    loadedResults.Add(validation);
                    if (loadSnapshots)
                    {
                        // The snapshot gets its own copy of the preview bitmap. ApplyLoadResult
                        // later disposes the snapshot list while the final result keeps the
                        // original, so neither list frees a bitmap the other still shows.
                        SetValidation snapshot = new SetValidation(
                            definition,
                            directory,
                            validation.IsValid,
                            validation.Message,
                            validation.Preview == null ? null : new Bitmap(validation.Preview));
                        snapshot.Enabled = validation.Enabled;
                        snapshot.Favorite = validation.Favorite;
                        try
                        {
                            MethodInvoker addResult = delegate
                            {
                                // Runs on the UI thread after the worker has moved on. If a newer
                                // load or Dispose has changed loadGeneration, the snapshot is
                                // dropped and its bitmap freed.
                                if (formDisposing || generation != loadGeneration)
                                {
                                    if (snapshot.Preview != null)
                                        snapshot.Preview.Dispose();
                                    return;
                                }
                                currentResults.Add(snapshot);
                                catalog = loadedCatalog;
                                RenderCards(0);
                                summaryLabel.Text = "Loaded " + currentResults.Count + " of " + loadedCatalog.Count + " sets...";
                            };
                            // BeginInvoke throws InvalidOperationException when the form has no
                            // window handle, and in that case the copy is freed here because the
                            // delegate will never run.
                            BeginInvoke(addResult);
                        }
                        catch (InvalidOperationException)
                        {
                            if (snapshot.Preview != null)
                                snapshot.Preview.Dispose();
                        }
                    }
                }
                // Runs after every set has been validated, so the preview files written during
                // this load count as the newest and survive the trim.
                PrunePreviewCache();
                return new LibraryLoadResult(loadedCatalog, loadedResults);
            }
            catch
            {
                // On any failure, including cancellation, the previews built so far are freed
                // before the exception travels on to the continuation.
                DisposeValidationPreviews(loadedResults);
                throw;
            }
        }

        /// <summary>
        /// Swaps in a finished load, then brings the arc lists, settings, eligibility, cards,
        /// exclusions and history button up to date in that order.
        /// </summary>
        private void ApplyLoadResult(LibraryLoadResult result, int scroll)
        {
            // The cards go first because their PictureBoxes display the bitmaps that the next line
            // disposes.
            DisposeSetCards();
            DisposeValidationPreviews(currentResults);
            catalog = result.Catalog;
            currentResults = result.Results;
            // Refilling the arc boxes changes their selection, and without this flag that change
            // would fire a save of the settings.
            suppressSettingsEvents = true;
            try { PopulateArcControls(); LoadSettingsControls(); }
            finally { suppressSettingsEvents = false; }
            UpdateEligibility();
            RenderCards(scroll);
            LoadExclusions();
            actionStatusLabel.ForeColor = Color.FromArgb(205, 205, 210);
            // Reads history only now, because HasHistory depends on the catalog that has just been
            // installed.
            previousButton.Enabled = HasHistory();
            actionStatusLabel.Text = previousButton.Enabled ? "Previous wallpaper history is available." : "";
            UpdateInteractionState();
        }

        /// <summary>
        /// Rebuilds both arc lists from the live arcs of the catalog and keeps each previous
        /// selection when that arc still exists.
        /// </summary>
        private void PopulateArcControls()
        {
            string currentFilterArc = filterArcBox.SelectedItem as string;
            string currentStoryArc = storyArcBox.SelectedItem as string;
            string[] arcs = WallpaperCatalogStore.LiveArcs(catalog);
            filterArcBox.BeginUpdate();
            filterArcBox.Items.Clear();
            filterArcBox.Items.Add("All arcs");
            filterArcBox.Items.AddRange(arcs.Cast<object>().ToArray());
            // When the previously filtered arc no longer exists, the filter falls back to All arcs
            // rather than to an empty selection.
            filterArcBox.SelectedItem = currentFilterArc != null && filterArcBox.Items.Contains(currentFilterArc) ? currentFilterArc : "All arcs";
            filterArcBox.EndUpdate();

            storyArcBox.BeginUpdate();
            storyArcBox.Items.Clear();
            storyArcBox.Items.AddRange(arcs.Cast<object>().ToArray());
            // With no previous choice, the first arc is selected, so Arc mode always has an arc
            // whenever the catalog has any.
            if (currentStoryArc != null && storyArcBox.Items.Contains(currentStoryArc)) storyArcBox.SelectedItem = currentStoryArc;
            else if (storyArcBox.Items.Count > 0) storyArcBox.SelectedIndex = 0;
            storyArcBox.EndUpdate();
        }

        /// <summary>
        /// Loads the saved settings and shows them in the controls. The saved arc is shown only if
        /// it is in the list, and otherwise the current selection stays.
        /// </summary>
        private void LoadSettingsControls()
        {
            suppressSettingsEvents = true;
            try
            {
                currentSettings = RotationSettingsStore.Load(settingsPath, catalog);
                modeBox.SelectedIndex = ModeToIndex(currentSettings.Mode);
                if (!string.IsNullOrEmpty(currentSettings.Arc) && storyArcBox.Items.Contains(currentSettings.Arc))
                    storyArcBox.SelectedItem = currentSettings.Arc;
                SelectInterval(currentSettings.IntervalMinutes);
                // The story-arc box only matters in Arc mode, which is index 2.
                storyArcBox.Enabled = modeBox.SelectedIndex == 2;
            }
            finally { suppressSettingsEvents = false; }
        }

        /// <summary>
        /// Writes the mode, arc and interval shown in the controls back to the settings file, then
        /// refreshes eligibility and the cards and notifies the owner.
        /// </summary>
        private void SaveSettingsFromControls()
        {
            // Does nothing while code is filling the controls, while busy, or before a catalog
            // exists, because the values shown at those times did not come from the user.
            if (suppressSettingsEvents || loadInProgress || actionInProgress || catalog.Count == 0 || modeBox.SelectedIndex < 0) return;
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Serializing and deserializing makes a deep copy, so a failed save leaves
                // currentSettings unchanged and keeps any setting these controls do not show.
                RotationSettings settings = serializer.Deserialize<RotationSettings>(serializer.Serialize(currentSettings ?? RotationSettings.CreateDefault()));
                settings.Mode = IndexToMode(modeBox.SelectedIndex);
                settings.Arc = storyArcBox.SelectedItem as string ?? "";
                IntervalOption selected = intervalBox.SelectedItem as IntervalOption;
                if (selected != null) settings.IntervalMinutes = selected.Minutes;
                // Updated before saving, so the box follows the mode even when the save throws.
                storyArcBox.Enabled = modeBox.SelectedIndex == 2;
                RotationSettingsStore.Save(settingsPath, settings);
                currentSettings = settings;
                actionStatusLabel.ForeColor = Color.FromArgb(190, 215, 195);
                actionStatusLabel.Text = "Rotation settings saved.";
                UpdateEligibility();
                RenderCards(Math.Abs(setFlow.AutoScrollPosition.Y));
                if (settingsChanged != null) settingsChanged();
            }
            catch (Exception ex)
            {
                actionStatusLabel.ForeColor = Color.FromArgb(255, 110, 120);
                actionStatusLabel.Text = "Settings were not saved: " + ex.Message;
                // On failure the controls are reloaded from disk so they show what was actually
                // stored. A second failure is ignored so that the first error stays on screen.
                try { LoadSettingsControls(); } catch { }
            }
        }

        /// <summary>
        /// Selects the preset matching the saved minutes. For a value that is not a preset, such as
        /// 45, it appends a new entry, which shows as "45 min", and selects that.
        /// </summary>
        private void SelectInterval(int minutes)
        {
            for (int i = 0; i < intervalBox.Items.Count; i++)
            {
                IntervalOption option = intervalBox.Items[i] as IntervalOption;
                if (option != null && option.Minutes == minutes)
                {
                    intervalBox.SelectedIndex = i;
                    return;
                }
            }
            IntervalOption custom = new IntervalOption(minutes);
            intervalBox.Items.Add(custom);
            intervalBox.SelectedItem = custom;
        }

        /// <summary>
        /// Asks the owner to restore the previous assignment. The action flag stays set until
        /// CompleteWallpaperAction runs, whether the callback reports back later or the call throws
        /// at once.
        /// </summary>
        private void RequestPrevious()
        {
            if (applyPrevious == null || loadInProgress || actionInProgress || !HasHistory()) return;
            actionInProgress = true;
            UpdateInteractionState();
            actionStatusLabel.ForeColor = Color.FromArgb(205, 205, 210);
            actionStatusLabel.Text = "Restoring previous wallpapers...";
            try
            {
                // The owner may run this callback on any thread, and CompleteWallpaperAction moves
                // itself onto the UI thread.
                applyPrevious(delegate(WallpaperActionResult result) { CompleteWallpaperAction(result); });
            }
            catch (Exception ex)
            {
                CompleteWallpaperAction(new WallpaperActionResult(false, "Previous wallpaper request failed: " + ex.Message));
            }
        }

        /// <summary>
        /// Refills the card panel from currentResults with the search, status and arc filters
        /// applied, reusing cached cards whose stamp is unchanged. It then updates the detail
        /// window and the summary and restores the scroll offset.
        /// </summary>
        private void RenderCards(int restoreScroll)
        {
            if (setFlow == null) return;
            // Runs first so that each UnavailableReason matches the current exclusions and mode,
            // because both the stamps and the Available filter read it.
            UpdateEligibility();
            setFlow.SuspendLayout();
            setFlow.Controls.Clear();
            string query = (searchBox.Text ?? "").Trim();
            string filter = filterBox.SelectedItem as string ?? "All sets";
            string arc = filterArcBox.SelectedItem as string ?? "All arcs";
            // Read from the rotation state file on each render, so the CURRENT badge follows
            // rotations made outside this form.
            currentSetId = GetCurrentSet();
            int visible = 0;
            foreach (SetValidation item in currentResults.Where(delegate(SetValidation candidate) { return Matches(candidate, query, filter, arc); }))
            {
                // The stamp lists everything a card draws from state. For example, an enabled set
                // that is not a favorite, is available and is current, with nothing busy, gives
                // "True|False||True|False|False|False", and any change in one of these flags
                // rebuilds that card.
                string stamp = item.Enabled + "|" + item.Favorite + "|" + item.UnavailableReason + "|" + (currentSetId == item.Definition.Id) + "|" + loadInProgress + "|" + actionInProgress + "|" + trayBusy;
                Control card;
                // The stamp lookup runs only when the card is cached, and both dictionaries are
                // always written together, so the key exists whenever it is read.
                if (!cardCache.TryGetValue(item.Definition.Id, out card) || cardStamps[item.Definition.Id] != stamp)
                {
                    if (card != null) card.Dispose();
                    card = CreateSetCard(item);
                    cardCache[item.Definition.Id] = card;
                    cardStamps[item.Definition.Id] = stamp;
                }
                setFlow.Controls.Add(card);
                visible++;
            }
            // The detail window gets the latest enabled flags and current set so that its
            // navigation matches the cards.
            if (detailForm != null && !detailForm.IsDisposed)
            {
                Dictionary<string, bool> enabled = currentResults.ToDictionary(
                    delegate(SetValidation item) { return item.Definition.Id; },
                    delegate(SetValidation item) { return item.Enabled; },
                    StringComparer.OrdinalIgnoreCase);
                detailForm.SynchronizeSetState(enabled, currentSetId);
            }
            int enabledCount = currentResults.Count(delegate(SetValidation item) { return item.Enabled; });
            int favoriteCount = currentResults.Count(delegate(SetValidation item) { return item.Favorite; });
            int reviewCount = currentResults.Count(delegate(SetValidation item) { return item.Definition.IsReview; });
            int archivedCount = currentResults.Count(delegate(SetValidation item) { return item.Definition.IsArchived; });
            // Counts run over every loaded set, not just the filtered ones, while "shown" counts
            // only the cards placed by this render.
            summaryLabel.Text = string.Format("{0} cataloged sets · {1} live enabled · {2} favorites · {3} review · {4} archived · {5} shown", currentResults.Count, enabledCount, favoriteCount, reviewCount, archivedCount, visible) + " · " + currentResults.Count(delegate(SetValidation item) { return item.Available; }) + " available in this mode";
            UpdateCardWidths();
            setFlow.ResumeLayout(true);
            // The scroll is restored through BeginInvoke, which runs after the layout resumed
            // above has sized the panel. Zero needs no restore because a rebuilt panel starts at
            // the top.
            if (restoreScroll > 0)
            {
                MethodInvoker restore = delegate { if (!IsDisposed) setFlow.AutoScrollPosition = new Point(0, restoreScroll); };
                BeginInvoke(restore);
            }
        }

        /// <summary>
        /// Keeps a set when the query appears in its Id, Title or Arc, ignoring case, and when it
        /// belongs to the chosen arc and passes the status filter. An empty query and All arcs let
        /// everything through.
        /// </summary>
        private static bool Matches(SetValidation item, string query, string filter, string arc)
        {
            if (query.Length > 0 && item.Definition.Id.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0 && item.Definition.Title.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0 && item.Definition.Arc.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            if (!string.Equals(arc, "All arcs", StringComparison.OrdinalIgnoreCase) && !string.Equals(item.Definition.Arc, arc, StringComparison.OrdinalIgnoreCase))
                return false;
            switch (filter)
            {
                case "Available": return item.Available;
                // Relies on the "Excluded:" prefix that UpdateEligibility writes, so the two texts
                // must stay the same.
                case "Excluded": return item.UnavailableReason.StartsWith("Excluded:");
                case "Enabled": return item.Enabled;
                case "Favorites": return item.Favorite;
                // Covers only sets that could be enabled but are not: invalid, review and archived
                // sets are excluded even though they are not enabled either.
                case "Disabled": return item.Definition.IsLive && item.IsValid && !item.Enabled;
                case "Review": return item.Definition.IsReview;
                case "Archived": return item.Definition.IsArchived;
                case "Invalid": return !item.IsValid;
                default: return true;
            }
        }

        /// <summary>
        /// Builds one card for a validation at its default width, which UpdateCardWidths later
        /// adjusts. It also wires each part to the detail window and binds the two check boxes to
        /// the preference files.
        /// </summary>
        private Control CreateSetCard(SetValidation validation)
        {
            Panel card = new Panel
            {
                Width = 520,
                Height = 383,
                Margin = new Padding(8),
                BackColor = Color.FromArgb(11, 11, 14),
                BorderStyle = BorderStyle.FixedSingle,
                Tag = validation,
                AccessibleName = validation.Definition.Id + " " + validation.Definition.Title,
                AccessibleDescription = validation.Definition.Arc + ". " + (validation.Definition.IsLive ? "Live wallpaper set." : validation.Definition.IsReview ? "Review-only wallpaper set." : "Archived wallpaper set.")
            };
            // The current-set match ignores case, while the card cache is keyed by exact Id.
            bool current = string.Equals(currentSetId, validation.Definition.Id, StringComparison.OrdinalIgnoreCase);
            Label kicker = new Label { Text = validation.Definition.Id.ToUpperInvariant() + "  ·  " + validation.Definition.Title, ForeColor = Color.FromArgb(248, 94, 105), Font = cardTitleFont, AutoSize = false, AutoEllipsis = true, Location = new Point(12, 9), Size = new Size(card.Width - 110, 24), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AccessibleName = validation.Definition.Title };
            // CURRENT outranks the live badge. Review and archived sets show their status text in
            // capitals.
            Label badge = new Label { Text = current ? "CURRENT" : (validation.Definition.IsLive ? "LIVE" : validation.Definition.Status.ToUpperInvariant()), ForeColor = current ? Color.FromArgb(210, 235, 215) : Color.FromArgb(245, 160, 166), BackColor = current ? Color.FromArgb(24, 74, 39) : Color.FromArgb(74, 9, 13), Font = badgeFont, TextAlign = ContentAlignment.MiddleCenter, Location = new Point(card.Width - 84, 9), Size = new Size(68, 23), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            Label arc = new Label { Text = validation.Definition.Arc, ForeColor = Color.FromArgb(180, 180, 187), AutoSize = false, AutoEllipsis = true, Location = new Point(13, 34), Size = new Size(card.Width - 28, 20), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            PictureBox preview = new PictureBox { Location = new Point(12, 57), Size = new Size(card.Width - 26, 210), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = Color.Black, SizeMode = PictureBoxSizeMode.Zoom, Image = validation.Preview, AccessibleName = "Physical four-monitor preview for " + validation.Definition.Title, AccessibleDescription = "Upper-left and ultrawide upper-right above lower-left and primary lower-right." };
            // The status line is chosen by precedence: archived and invalid, then invalid, then
            // review, then archived, then available, and otherwise the reason from
            // UpdateEligibility.
            string status = validation.Definition.IsArchived && !validation.IsValid ? "ARCHIVED · INVALID · " + validation.Message : (!validation.IsValid ? "INVALID · " + validation.Message : (validation.Definition.IsReview ? "REVIEW · Manual apply only; excluded from automatic rotation" : (validation.Definition.IsArchived ? "ARCHIVED · Retained for reference; applying and rotation are unavailable" : (validation.Available ? "Available for rotation" : validation.UnavailableReason))));
            Label statusLabel = new Label { Text = status, ForeColor = validation.IsValid ? Color.FromArgb(205, 205, 210) : Color.FromArgb(255, 110, 120), AutoSize = false, AutoEllipsis = true, Location = new Point(13, 274), Size = new Size(card.Width - 28, 22), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // The check box shows only for live, valid sets, because those are the only ones the
            // disabled list affects.
            CheckBox enabledCheck = new CheckBox { Text = "&Enabled", Checked = validation.Enabled, Enabled = !loadInProgress && !actionInProgress && validation.Definition.IsLive && validation.IsValid, Visible = validation.Definition.IsLive && validation.IsValid, ForeColor = ForeColor, AutoSize = true, Location = new Point(14, 307), AccessibleName = "Enabled in automatic rotation" };
            // Favorites show only while the set is enabled, because a disabled set's favorite
            // entry is ignored when the flags are derived.
            CheckBox favoriteCheck = new CheckBox { Text = "&Favorite ×3", Checked = validation.Favorite, Enabled = !loadInProgress && !actionInProgress && validation.Definition.IsLive && validation.Enabled, Visible = validation.Definition.IsLive && validation.IsValid && validation.Enabled, ForeColor = ForeColor, AutoSize = true, Location = new Point(120, 307), AccessibleName = "Favorite with three times rotation weight" };
            Button applyButton = CreateButton("&Apply set now", 135);
            applyButton.Location = new Point(card.Width - 151, 339);
            applyButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Review and disabled live sets can be applied by hand, and only invalid or archived
            // sets cannot.
            applyButton.Enabled = !loadInProgress && !actionInProgress && validation.IsValid && !validation.Definition.IsArchived;
            applyButton.AccessibleDescription = validation.Definition.IsArchived ? "Archived wallpaper sets cannot be applied." : "Apply this coordinated four-monitor set now, including a review-only or disabled live set.";
            applyButton.Click += delegate { RequestApply(validation, applyButton); };
            Button detailsButton = CreateButton("View &details", 120);
            detailsButton.Location = new Point(card.Width - 280, 339);
            detailsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            detailsButton.AccessibleDescription = "Open the complete-set composition, story beat, chapter navigation, and full-resolution viewers.";
            detailsButton.Click += delegate { ShowSetDetail(validation); };
            // Every area of the card except the check boxes and buttons opens the detail window.
            WireDetailActivation(card, validation);
            WireDetailActivation(kicker, validation);
            WireDetailActivation(badge, validation);
            WireDetailActivation(arc, validation);
            WireDetailActivation(preview, validation);
            WireDetailActivation(statusLabel, validation);
            // Shared by both check boxes on this card. It is set while a failed change is
            // reverted, so the reverted Checked value does not trigger another save.
            bool changing = false;
            enabledCheck.CheckedChanged += delegate
            {
                if (changing || loadInProgress || actionInProgress || trayBusy) return;
                bool requested = enabledCheck.Checked;
                try
                {
                    // On re-enable, the favorite flag comes back from the favorites file, which
                    // disabling leaves unchanged. Disabling clears the flag only in memory.
                    bool wasFavorite = requested && ReadPreferenceList(favoriteSetsPath).Contains(validation.Definition.Id);
                    PreferenceFile.Update(disabledSetsPath, delegate(HashSet<string> disabled)
                    {
                        // Counts from the set handed in by Update, which holds the stored list
                        // rather than the cards' flags. With three sets enabled, disabling one
                        // counts 3 and is allowed, leaving two. With two enabled, it counts 2 and
                        // is refused.
                        int resultingLive = currentResults.Count(delegate(SetValidation item)
                        {
                            return item.Definition.IsLive && item.IsValid && !disabled.Contains(item.Definition.Id);
                        });
                        if (!requested && !disabled.Contains(validation.Definition.Id) && resultingLive <= 2)
                            throw new InvalidOperationException("At least two valid live sets must remain enabled. Use Pause to hold a wallpaper.");
                        if (requested) disabled.Remove(validation.Definition.Id);
                        else disabled.Add(validation.Definition.Id);
                    }, preferenceMutex);
                    // The in-memory flags change only after the file update succeeds, so a refused
                    // or failed write leaves them matching disk for the revert below.
                    validation.Enabled = requested;
                    validation.Favorite = wasFavorite;
                    // The file this handler just wrote would otherwise look like an outside change
                    // on the next SynchronizePlayback, and clearing the fingerprint makes that
                    // reload deliberate.
                    stateFingerprint = null;
                    // The new flags change this card's stamp, so the render will dispose this
                    // card. Deferring it lets the CheckedChanged handler of a control on that card
                    // finish first.
                    MethodInvoker refreshCards = delegate { RenderCards(Math.Abs(setFlow.AutoScrollPosition.Y)); };
                    BeginInvoke(refreshCards);
                }
                catch (Exception ex)
                {
                    // Puts the box back to the stored value while the shared flag keeps the revert
                    // from saving again.
                    changing = true; enabledCheck.Checked = validation.Enabled; changing = false;
                    ShowPreferenceFailure(ex);
                }
            };
            favoriteCheck.CheckedChanged += delegate
            {
                // Also does nothing when the set is not enabled, because a favorite on a disabled
                // set would have no effect.
                if (changing || loadInProgress || actionInProgress || trayBusy || !validation.Enabled) return;
                bool requested = favoriteCheck.Checked;
                try
                {
                    PreferenceFile.Update(favoriteSetsPath, delegate(HashSet<string> favorites)
                    {
                        if (requested) favorites.Add(validation.Definition.Id);
                        else favorites.Remove(validation.Definition.Id);
                    }, preferenceMutex);
                    validation.Favorite = requested;
                    stateFingerprint = null;
                    MethodInvoker refreshCards = delegate { RenderCards(Math.Abs(setFlow.AutoScrollPosition.Y)); };
                    BeginInvoke(refreshCards);
                }
                catch (Exception ex)
                {
                    changing = true; favoriteCheck.Checked = validation.Favorite; changing = false;
                    ShowPreferenceFailure(ex);
                }
            };
            card.Controls.Add(kicker);
            card.Controls.Add(badge);
            card.Controls.Add(arc);
            card.Controls.Add(preview);
            card.Controls.Add(statusLabel);
            card.Controls.Add(enabledCheck);
            card.Controls.Add(favoriteCheck);
            card.Controls.Add(detailsButton);
            card.Controls.Add(applyButton);
            return card;
        }

        /// <summary>
        /// Shows the hand cursor and opens the detail window at this set on click.
        /// </summary>
        private void WireDetailActivation(Control control, SetValidation validation)
        {
            control.Cursor = Cursors.Hand;
            control.Click += delegate { ShowSetDetail(validation); };
        }

        /// <summary>
        /// The field is cleared before Close, so the FormClosed handler's identity check sees that
        /// this window is no longer the current one.
        /// </summary>
        private void CloseSetDetail()
        {
            WallpaperSetDetailForm form = detailForm;
            detailForm = null;
            if (form != null && !form.IsDisposed)
                form.Close();
        }

        /// <summary>
        /// Opens a modeless detail window over all loaded sets in Sequence order, starting at the
        /// chosen set. If one is already open, it moves that window to the set and brings it
        /// forward.
        /// </summary>
        private void ShowSetDetail(SetValidation selected)
        {
            if (selected == null || formDisposing || IsDisposed)
                return;
            if (detailForm != null && !detailForm.IsDisposed)
            {
                detailForm.NavigateTo(selected.Definition.Id);
                if (detailForm.WindowState == FormWindowState.Minimized)
                    detailForm.WindowState = FormWindowState.Normal;
                detailForm.Activate();
                return;
            }

            // Each item is a snapshot of the set's enabled and current flags at the moment of
            // opening. Later changes reach the window through SynchronizeSetState in RenderCards.
            List<WallpaperSetDetailItem> detailItems = currentResults
                .OrderBy(delegate(SetValidation item) { return item.Definition.Sequence; })
                .Select(delegate(SetValidation item)
                {
                    return new WallpaperSetDetailItem(
                        item.Definition,
                        item.DirectoryPath,
                        item.IsValid,
                        item.Message,
                        item.Enabled,
                        string.Equals(currentSetId, item.Definition.Id, StringComparison.OrdinalIgnoreCase));
                })
                .ToList();
            int initialIndex = detailItems.FindIndex(delegate(WallpaperSetDetailItem item)
            {
                return string.Equals(item.Definition.Id, selected.Definition.Id, StringComparison.OrdinalIgnoreCase);
            });
            // A set missing from the results has no position to start at, so no window is opened.
            if (initialIndex < 0)
                return;

            WallpaperSetDetailForm opened = new WallpaperSetDetailForm(
                detailItems,
                initialIndex,
                new WallpaperDetailApplyAction(RequestDetailApply));
            detailForm = opened;
            opened.SetHostInteractionEnabled(!loadInProgress && !actionInProgress);
            // Clears the field only if it still refers to this window, so closing an old window
            // after a new one has opened leaves the new one registered.
            opened.FormClosed += delegate(object closeSender, FormClosedEventArgs closeEventArgs)
            {
                if (ReferenceEquals(detailForm, opened))
                    detailForm = null;
                opened.Dispose();
            };
            // Passing this form as owner keeps the detail window above it.
            opened.Show(this);
        }

        /// <summary>
        /// Apply requests from the detail window carry that window's own item. The set is looked up
        /// again by Id in currentResults so that the apply uses the current validation.
        /// </summary>
        private void RequestDetailApply(
            WallpaperSetDetailItem item,
            Action<WallpaperActionResult> completed)
        {
            SetValidation validation = item == null
                ? null
                : currentResults.FirstOrDefault(delegate(SetValidation candidate)
                {
                    return string.Equals(candidate.Definition.Id, item.Definition.Id, StringComparison.OrdinalIgnoreCase);
                });
            if (validation == null)
            {
                if (completed != null)
                    completed(new WallpaperActionResult(false, "This wallpaper set is no longer in the loaded catalog."));
                return;
            }
            StartApply(validation, null, completed);
        }

        /// <summary>
        /// Card buttons pass themselves so that their caption can show progress, and they have no
        /// completion callback.
        /// </summary>
        private void RequestApply(SetValidation validation, Button button)
        {
            StartApply(validation, button, null);
        }

        /// <summary>
        /// Shared by the card and detail paths. It refuses sets that are invalid or archived, and
        /// any request made while busy. It sets the action flag and hands the set Id to the owner's
        /// callback, and the result comes back through CompleteWallpaperAction.
        /// </summary>
        private void StartApply(SetValidation validation, Button button, Action<WallpaperActionResult> detailCompleted)
        {
            // A refusal still reports back to the detail window, so that window is not left
            // waiting.
            if (applySet == null || loadInProgress || actionInProgress || validation == null || !validation.IsValid || validation.Definition.IsArchived)
            {
                if (detailCompleted != null)
                    detailCompleted(new WallpaperActionResult(false, "This complete wallpaper set is not currently available to apply."));
                return;
            }
            actionInProgress = true;
            UpdateInteractionState();
            if (button != null)
            {
                button.Enabled = false;
                button.Text = "Applying...";
                // The caption is not part of the stamp, so this card is rebuilt on the next render
                // even when the change fails and leaves the stamp unchanged.
                cardStamps[validation.Definition.Id] = null;
            }
            actionStatusLabel.ForeColor = Color.FromArgb(205, 205, 210);
            actionStatusLabel.Text = "Applying " + validation.Definition.Title + "...";
            try
            {
                // A synchronous throw is handled below in the same way as a failed callback, so
                // the action flag is cleared either way.
                applySet(validation.Definition.Id,
                    delegate(WallpaperActionResult result) { CompleteWallpaperAction(result, detailCompleted); });
            }
            catch (Exception ex)
            {
                CompleteWallpaperAction(new WallpaperActionResult(false, "Wallpaper request failed: " + ex.Message), detailCompleted);
            }
        }

        private void CompleteWallpaperAction(WallpaperActionResult result)
        {
            CompleteWallpaperAction(result, null);
        }

        /// <summary>
        /// Ends any wallpaper action. It clears the action flag, shows the message, rebuilds the
        /// cards so the apply button's caption resets, and then tells the detail window.
        /// </summary>
        private void CompleteWallpaperAction(WallpaperActionResult result, Action<WallpaperActionResult> detailCompleted)
        {
            // Callbacks may arrive on another thread. BeginInvoke throws if the form has no handle
            // or is disposed, and in that case the result is dropped.
            if (InvokeRequired)
            {
                try
                {
                    MethodInvoker complete = delegate { CompleteWallpaperAction(result, detailCompleted); };
                    BeginInvoke(complete);
                }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
                return;
            }
            if (IsDisposed || formDisposing)
                return;
            actionInProgress = false;
            actionStatusLabel.ForeColor = result != null && result.Succeeded ? Color.FromArgb(190, 215, 195) : Color.FromArgb(255, 110, 120);
            // When the result carries no message, a default text is chosen by outcome. A null
            // result counts as a failure.
            actionStatusLabel.Text = result == null || string.IsNullOrWhiteSpace(result.Message) ? (result != null && result.Succeeded ? "Wallpaper change completed." : "Wallpaper change failed.") : result.Message;
            int scroll = Math.Abs(setFlow.AutoScrollPosition.Y);
            RenderCards(scroll);
            UpdateInteractionState();
            // The detail window may have closed in the meantime, so errors from notifying it are
            // ignored.
            if (detailCompleted != null)
            {
                try { detailCompleted(result); }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Valid means the folder exists and holds all four images at their exact sizes, and valid
        /// sets come back with a 720×302 preview. A preview cached on disk under the current
        /// fingerprint counts as proof and skips the image checks.
        /// </summary>
        private SetValidation ValidateSet(WallpaperSetDefinition definition, string directory, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Directory.Exists(directory))
                return new SetValidation(definition, directory, false, "installed folder is missing", null);
            // The cache path is null when any image file is missing, because reading the length of
            // a missing file throws. A missing file therefore goes on to the explicit checks below
            // and is reported by name.
            string previewCachePath = GetPreviewCachePath(directory);
            if (previewCachePath != null && File.Exists(previewCachePath))
            {
                try
                {
                    using (Image cached = Image.FromFile(previewCachePath))
                    {
                        // A cached file of any other size, or one that cannot be read, is ignored
                        // and the preview is rebuilt.
                        if (cached.Width == 720 && cached.Height == 302)
                            return new SetValidation(definition, directory, true, "Valid", new Bitmap(cached));
                    }
                }
                catch { }
            }
            // The checks stop at the first problem, so the message names only one missing or
            // wrongly sized file.
            foreach (MonitorArtwork required in RequiredArtwork)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string path = Path.Combine(directory, required.Filename);
                if (!File.Exists(path))
                    return new SetValidation(definition, directory, false, "missing " + required.Filename, null);
                try
                {
                    using (Image image = Image.FromFile(path))
                    {
                        if (image.Width != required.Width || image.Height != required.Height)
                            return new SetValidation(definition, directory, false, required.Filename + " is " + image.Width + "×" + image.Height, null);
                    }
                }
                catch (Exception ex)
                {
                    return new SetValidation(definition, directory, false, "unreadable image: " + ex.Message, null);
                }
            }
            Bitmap preview = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Cancellation is checked on both sides of the build, which is the slowest step.
                preview = BuildContactSheetCached(directory, new Size(720, 302), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                if (previewCachePath != null)
                {
                    // The preview is written to a uniquely named temporary file and then swapped
                    // in, so no reader sees a partly written PNG. A failed write only loses the
                    // cache entry, and the finally removes any leftover temporary file.
                    string pending = previewCachePath + ".pending-" + Guid.NewGuid().ToString("N");
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(previewCachePath));
                        preview.Save(pending, ImageFormat.Png);
                        if (File.Exists(previewCachePath)) File.Replace(pending, previewCachePath, null);
                        else File.Move(pending, previewCachePath);
                    }
                    catch { }
                    finally { try { if (File.Exists(pending)) File.Delete(pending); } catch { } }
                }
                // The bitmap goes to the caller. The files on disk and the thumbnail cache hold
                // their own copies.
                return new SetValidation(definition, directory, true, "Valid", preview);
            }
            catch (OperationCanceledException)
            {
                if (preview != null) preview.Dispose();
                throw;
            }
            catch (Exception ex)
            {
                return new SetValidation(definition, directory, false, "preview failed: " + ex.Message, null);
            }
        }

        /// <summary>
        /// Keeps only the 512 most recently written preview files whose names are 64 hexadecimal
        /// digits followed by .png, which is the form GetPreviewCachePath produces. Temporary
        /// .pending files and other files are left alone, and every error is ignored.
        /// </summary>
        private void PrunePreviewCache()
        {
            try
            {
                string directory = Path.Combine(localRoot, "preview-cache");
                if (!Directory.Exists(directory)) return;
                foreach (FileInfo file in new DirectoryInfo(directory).GetFiles("*.png")
                    .Where(delegate(FileInfo candidate) { return System.Text.RegularExpressions.Regex.IsMatch(candidate.Name, "^[A-F0-9]{64}\\.png$"); })
                    .OrderByDescending(delegate(FileInfo candidate) { return candidate.LastWriteTimeUtc; })
                    .Skip(512))
                    try { file.Delete(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Names a preview file by the SHA-256 of the folder's full path and each image's name,
        /// length and last write time. Editing any image therefore leads to a new file name. Any
        /// error returns null, which turns off disk caching for this set.
        /// </summary>
        private string GetPreviewCachePath(string directory)
        {
            try
            {
                // The "preview-v2" prefix is part of the hashed text, so changing it changes every
                // cache name and leaves the old files to be pruned.
                string fingerprint = "preview-v2|" + Path.GetFullPath(directory) + "|" + string.Join("|",
                    RequiredArtwork.Select(delegate(MonitorArtwork art)
                    {
                        FileInfo info = new FileInfo(Path.Combine(directory, art.Filename));
                        return art.Filename + ":" + info.Length + ":" + info.LastWriteTimeUtc.Ticks;
                    }).ToArray());
                using (SHA256 sha = SHA256.Create())
                    return Path.Combine(localRoot, "preview-cache", BitConverter.ToString(
                        sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(fingerprint))).Replace("-", "") + ".png");
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns a new bitmap that the caller owns. It comes from the in-memory cache when the
        /// images' lengths and timestamps match, and otherwise from a fresh render that also
        /// replaces the cache entry.
        /// </summary>
        private Bitmap BuildContactSheetCached(string directory, Size size, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string artFingerprint = string.Join("|", RequiredArtwork.Select(delegate(MonitorArtwork item)
            {
                FileInfo info = new FileInfo(Path.Combine(directory, item.Filename));
                return info.Length + ":" + info.LastWriteTimeUtc.Ticks;
            }).ToArray());
            // The lookup and the store each take the lock briefly, and the slow render runs
            // between them without it.
            lock (thumbnailCache)
            {
                cancellationToken.ThrowIfCancellationRequested();
                CachedThumbnail cached;
                if (thumbnailCache.TryGetValue(directory, out cached) && cached.Fingerprint == artFingerprint)
                    return new Bitmap(cached.Image);
            }
            Bitmap rendered = BuildPhysicalContactSheet(directory, size);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                lock (thumbnailCache)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    CachedThumbnail previous;
                    // The replaced cache image is disposed under the lock. Copies handed out
                    // earlier are separate bitmaps and stay valid.
                    if (thumbnailCache.TryGetValue(directory, out previous))
                        previous.Image.Dispose();
                    thumbnailCache[directory] = new CachedThumbnail(artFingerprint, new Bitmap(rendered));
                }
                // The cache keeps a copy, so the caller may dispose the returned bitmap freely.
                return rendered;
            }
            catch
            {
                rendered.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Draws the four images onto a black sheet, each scaled to fit its panel from
        /// PhysicalPanelBounds, with a red frame and a role label on a translucent backing in its
        /// upper-left corner.
        /// </summary>
        private static Bitmap BuildPhysicalContactSheet(string directory, Size size)
        {
            Bitmap sheet = new Bitmap(size.Width, size.Height);
            using (Graphics graphics = Graphics.FromImage(sheet))
            using (Font font = new Font("Segoe UI Semibold", 14F, FontStyle.Regular, GraphicsUnit.Pixel))
            using (SolidBrush labelBrush = new SolidBrush(Color.FromArgb(185, 0, 0, 0)))
            using (Pen refinedFrame = new Pen(Color.FromArgb(120, 224, 32, 45), 2F))
            {
                graphics.Clear(Color.Black);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                Rectangle[] bounds = PhysicalPanelBounds(size);
                for (int index = 0; index < RequiredArtwork.Length; index++)
                {
                    using (Image image = Image.FromFile(Path.Combine(directory, RequiredArtwork[index].Filename)))
                        DrawContained(graphics, image, bounds[index]);
                    graphics.DrawRectangle(refinedFrame, bounds[index]);
                    // The label backing is sized from the measured text plus padding, so longer
                    // role names get wider backings.
                    SizeF label = graphics.MeasureString(RequiredArtwork[index].Role, font);
                    var labelRect = new RectangleF(bounds[index].X + 7, bounds[index].Y + 7, label.Width + 10, label.Height + 5);
                    graphics.FillRectangle(labelBrush, labelRect);
                    graphics.DrawString(RequiredArtwork[index].Role, font, Brushes.White, labelRect.X + 5, labelRect.Y + 2);
                }
            }
            return sheet;
        }

        /// <summary>
        /// The four panels as the monitors stand, in RequiredArtwork order, shared by the preview
        /// sheet and the set detail window.
        /// </summary>
        internal static Rectangle[] PhysicalPanelBounds(Size size)
        {
            const int gap = 8;
            // Preserve the exact 2560/3440 wallpaper scale in the physical layout.
            var unit = (size.Width - gap * 3) / 6000F;
            // For the 720×302 preview, the unit is 696 / 6000, or 0.116, so leftWidth is
            // round(296.96) = 297 and rightWidth is 696 − 297 = 399. The upper row thus fills the
            // sheet from 8 to 712.
            var leftWidth = (int)Math.Round(2560F * unit);
            var rightWidth = size.Width - gap * 3 - leftWidth;
            // For 302 pixels, (302 − 24) / 2 gives 139 for both rows, leaving 8-pixel gaps above,
            // between and below.
            var lowerHeight = (size.Height - gap * 3) / 2;
            var upperHeight = lowerHeight;
            var canvasWidth = leftWidth * 2 + gap;
            // The two 2560-wide lower panels are narrower than the upper row, so they are
            // centered. In the example, canvasWidth is 602 and canvasX is 59.
            var canvasX = (size.Width - canvasWidth) / 2;
            // The order of these rectangles must match RequiredArtwork, since the callers pair
            // them by index: primary lower-right, lower-left, upper-left, ultrawide
            // upper-right.
            Rectangle[] bounds =
            {
                new Rectangle(canvasX + leftWidth + gap, gap * 2 + lowerHeight, leftWidth, lowerHeight),
                new Rectangle(canvasX, gap * 2 + lowerHeight, leftWidth, lowerHeight),
                new Rectangle(gap, gap, leftWidth, lowerHeight),
                new Rectangle(gap * 2 + leftWidth, gap, rightWidth, upperHeight)
            };
            return bounds;
        }

        /// <summary>
        /// Scales the image uniformly to fit inside bounds and centers it. A 2560×1440 image in a
        /// 297×139 panel scales by about 0.0965 to roughly 247×139, offset about 25 pixels from the
        /// left. Each side is at least 1 pixel.
        /// </summary>
        private static void DrawContained(Graphics graphics, Image image, Rectangle bounds)
        {
            float scale = Math.Min((float)bounds.Width / image.Width, (float)bounds.Height / image.Height);
            int width = Math.Max(1, (int)(image.Width * scale));
            int height = Math.Max(1, (int)(image.Height * scale));
            Rectangle target = new Rectangle(
                bounds.X + (bounds.Width - width) / 2,
                bounds.Y + (bounds.Height - height) / 2,
                width,
                height);
            // The whole panel is filled first, so the margins left by the fit are black.
            graphics.FillRectangle(Brushes.Black, bounds);
            graphics.DrawImage(image, target);
        }

        /// <summary>
        /// Rebuilds the exclusion list in sorted order, shows the list or the empty label, and puts
        /// the count and the expand arrow in the toggle text.
        /// </summary>
        private void LoadExclusions()
        {
            exclusionsList.Items.Clear();
            foreach (string line in ReadPreferenceList(exclusionsPath).OrderBy(delegate(string value) { return value; }))
            {
                // Stored lines look like hardware id, then "|", then set id, a slash and the file
                // name. Splitting at the first "|" gives the monitor role and the rest, so a line
                // whose id is ACR03F0 shows as "Lower-left · " followed by the rest. A line
                // without "|" is shown whole.
                string[] parts = line.Split(new[] { '|' }, 2);
                string role = parts.Length > 0 ? GetMonitorRole(parts[0]) : "Unknown monitor";
                string name = parts.Length > 1 ? parts[1] : line;
                exclusionsList.Items.Add(new ExclusionDisplay(role + " · " + name, line));
            }
            // The list and the empty label share one area, so exactly one of them is visible.
            exclusionsEmpty.Visible = exclusionsList.Items.Count == 0;
            exclusionsList.Visible = exclusionsList.Items.Count > 0;
            exclusionsToggle.Text = "PER-MONITOR EXCLUSIONS (" + exclusionsList.Items.Count + ")  " + (exclusionsExpanded ? "▲" : "▼");
            UpdateExclusionButtons();
        }

        private void UpdateExclusionButtons()
        {
            bool enabled = !loadInProgress && !actionInProgress && !formDisposing;
            removeSelectedButton.Enabled = enabled && exclusionsList.Visible && exclusionsList.SelectedItem != null;
            clearExclusionsButton.Enabled = enabled && exclusionsList.Items.Count > 0;
        }

        /// <summary>
        /// Removes the selected stored line exactly as it was read, then reloads the list and
        /// rerenders so that any set it excluded becomes available again.
        /// </summary>
        private void RemoveSelectedExclusion()
        {
            ExclusionDisplay selected = exclusionsList.SelectedItem as ExclusionDisplay;
            if (selected == null || selected.RawLine == null) return;
            if (loadInProgress || actionInProgress) return;
            try
            {
                PreferenceFile.Update(exclusionsPath, delegate(HashSet<string> values) { values.Remove(selected.RawLine); }, preferenceMutex);
                LoadExclusions();
                RenderCards(Math.Abs(setFlow.AutoScrollPosition.Y));
            }
            catch (Exception ex) { ShowPreferenceFailure(ex); }
        }

        /// <summary>
        /// Asks for confirmation because this empties the whole file in one step.
        /// </summary>
        private void ClearAllExclusions()
        {
            if (loadInProgress || actionInProgress || exclusionsList.Items.Count == 0) return;
            if (MessageBox.Show(this, "Clear every wallpaper exclusion?", "Crimson Obsidian", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            try
            {
                PreferenceFile.Update(exclusionsPath, delegate(HashSet<string> values) { values.Clear(); }, preferenceMutex);
                LoadExclusions();
                RenderCards(Math.Abs(setFlow.AutoScrollPosition.Y));
            }
            catch (Exception ex) { ShowPreferenceFailure(ex); }
        }

        /// <summary>
        /// LoadExclusions is called again so that the arrow in the toggle text follows the new
        /// state.
        /// </summary>
        private void ToggleExclusions()
        {
            exclusionsExpanded = !exclusionsExpanded;
            exclusionsHost.Height = exclusionsExpanded ? 132 : 31;
            LoadExclusions();
        }

        /// <summary>
        /// Reads only the current set Id from the rotation state file. If the file is missing,
        /// unreadable or invalid, it returns null, and then no card shows CURRENT.
        /// </summary>
        private string GetCurrentSet()
        {
            try
            {
                if (!File.Exists(rotationStatePath)) return null;
                RotationStateSummary state = new JavaScriptSerializer().Deserialize<RotationStateSummary>(File.ReadAllText(rotationStatePath));
                return state == null ? null : state.CurrentSet;
            }
            catch { return null; }
        }

        private bool HasHistory()
        {
            return WallpaperHistoryStore.HasRestorableHistory(setsRoot, historyPath, rotationStatePath, catalog);
        }

        /// <summary>
        /// Applies the shared busy flags to the header, the card panel, the settings boxes,
        /// playback and the detail window. The exclusion buttons follow through
        /// UpdateExclusionButtons.
        /// </summary>
        private void UpdateInteractionState()
        {
            if (formDisposing || IsDisposed) return;
            bool interactive = !loadInProgress && !actionInProgress && !trayBusy;
            refreshButton.Enabled = interactive;
            setFlow.Enabled = interactive;
            modeBox.Enabled = interactive;
            intervalBox.Enabled = interactive;
            storyArcBox.Enabled = interactive && modeBox.SelectedIndex == 2;
            previousButton.Enabled = interactive && HasHistory();
            nextButton.Enabled = interactive;
            if (detailForm != null && !detailForm.IsDisposed)
                detailForm.SetHostInteractionEnabled(interactive);
            UpdateExclusionButtons();
        }

        /// <summary>
        /// Two columns are used once 980 pixels are available, and each card is at least 440 wide.
        /// At a client width of 1100, 1100 − 24 − 38 = 1038, which gives two cards of 501. At 900,
        /// the result is 838 and one card of 820.
        /// </summary>
        private void UpdateCardWidths()
        {
            if (setFlow == null || setFlow.ClientSize.Width <= 0) return;
            int available = setFlow.ClientSize.Width - setFlow.Padding.Horizontal - 38;
            int columns = available >= 980 ? 2 : 1;
            int width = Math.Max(440, available / columns - 18);
            foreach (Control item in setFlow.Controls)
            {
                item.Width = width;
                PictureBox image = item.Controls.OfType<PictureBox>().FirstOrDefault();
                if (image != null) image.Width = item.Width - 26;
                foreach (Control child in item.Controls)
                {
                    Button button = child as Button;
                    // The apply button is found by its text, which still contains "Apply" while it
                    // reads "Applying...".
                    if (button != null && button.Text.IndexOf("Apply", StringComparison.OrdinalIgnoreCase) >= 0)
                        button.Left = item.Width - button.Width - 16;
                }
            }
        }

        /// <summary>
        /// Frees every cached card, including those hidden by a filter, and clears both
        /// dictionaries so the next render builds all cards again.
        /// </summary>
        private void DisposeSetCards()
        {
            setFlow.Controls.Clear();
            foreach (Control control in cardCache.Values) control.Dispose();
            cardCache.Clear();
            cardStamps.Clear();
        }

        /// <summary>
        /// On the first disposing call it stops the timer, closes the detail window, cancels any
        /// load and frees the cards and previews. Freeing the thumbnail cache and the token source
        /// waits until the load task has ended.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Dispose can be called more than once, and formDisposing makes the cleanup run only
            // the first time.
            bool firstDispose = disposing && !formDisposing;
            if (firstDispose)
            {
                formDisposing = true;
                searchDebounce.Stop();
                searchDebounce.Dispose();
                // Raising the generation makes any continuation or snapshot callback still pending
                // treat its result as stale and free it.
                loadGeneration++;
                CloseSetDetail();
                CancellationTokenSource cancellation = loadCancellation;
                loadCancellation = null;
                Task<LibraryLoadResult> activeTask = activeLoadTask;
                activeLoadTask = null;
                if (cancellation != null) cancellation.Cancel();
                DisposeSetCards();
                DisposeValidationPreviews(currentResults);
                currentResults = new List<SetValidation>();
                // A load still running may be using the thumbnail cache and the token source, so
                // both are freed in a continuation after it ends, together with any result it
                // produced.
                if (activeTask != null && !activeTask.IsCompleted)
                    activeTask.ContinueWith(
                        delegate(Task<LibraryLoadResult> task)
                        {
                            if (task.Status == TaskStatus.RanToCompletion)
                                DisposeLoadResult(task.Result);
                            DisposeThumbnailCache();
                            if (cancellation != null) cancellation.Dispose();
                        },
                        TaskScheduler.Default);
                else
                {
                    if (activeTask != null && activeTask.Status == TaskStatus.RanToCompletion)
                        DisposeLoadResult(activeTask.Result);
                    DisposeThumbnailCache();
                    if (cancellation != null) cancellation.Dispose();
                }
            }
            base.Dispose(disposing);
            // Fonts and the icon are disposed after base.Dispose, because the controls use them
            // until they are torn down.
            if (firstDispose)
            {
                badgeFont.Dispose();
                cardTitleFont.Dispose();
                sectionFont.Dispose();
                headerFont.Dispose();
                libraryFont.Dispose();
                Icon.Dispose();
            }
        }

        /// <summary>
        /// LibraryLoadResult makes sure this frees a result's previews only once, even when a
        /// continuation and Dispose both reach it.
        /// </summary>
        private static void DisposeLoadResult(LibraryLoadResult result)
        {
            if (result != null) result.DisposePreviews();
        }

        private void DisposeThumbnailCache()
        {
            lock (thumbnailCache)
            {
                foreach (CachedThumbnail cached in thumbnailCache.Values)
                    cached.Image.Dispose();
                thumbnailCache.Clear();
            }
        }

        /// <summary>
        /// Disposes each non-null preview without removing it from the list, so callers replace the
        /// list afterwards.
        /// </summary>
        private static void DisposeValidationPreviews(IEnumerable<SetValidation> results)
        {
            if (results == null) return;
            foreach (SetValidation result in results)
                if (result.Preview != null) result.Preview.Dispose();
        }

        /// <summary>
        /// Lines are trimmed, and blank lines and lines starting with "#" are skipped. Values
        /// compare without regard to case, and a missing file gives an empty set.
        /// </summary>
        private static HashSet<string> ReadList(string path)
        {
            HashSet<string> values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return values;
            foreach (string line in File.ReadAllLines(path))
            {
                string value = line.Trim();
                if (value.Length > 0 && !value.StartsWith("#"))
                    values.Add(value);
            }
            return values;
        }

        /// <summary>
        /// The in-process lock serializes reads between the worker thread and the UI thread. The
        /// lockTaken pattern releases the lock only if it was actually taken.
        /// </summary>
        private HashSet<string> ReadPreferenceList(string path)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(preferenceGate, ref lockTaken);
                return ReadList(path);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(preferenceGate);
            }
        }

        private void SavePreferenceList(string path, HashSet<string> values)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(preferenceGate, ref lockTaken);
                SaveList(path, values);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(preferenceGate);
            }
        }

        /// <summary>
        /// Makes the stored list equal to values: the callback empties the set it is handed and
        /// refills it.
        /// </summary>
        private static void SaveList(string path, HashSet<string> values)
        {
            PreferenceFile.Update(path, delegate(HashSet<string> existing)
            {
                existing.Clear();
                existing.UnionWith(values);
            }, "Local\\CrimsonObsidianWallpaperRotation");
        }

        /// <summary>
        /// The message box blocks until dismissed, so the card rerender scheduled before any
        /// failure cannot interrupt it.
        /// </summary>
        private void ShowPreferenceFailure(Exception error)
        {
            actionStatusLabel.ForeColor = Color.FromArgb(255, 110, 120);
            actionStatusLabel.Text = "Preference was not saved. Retry the change.";
            MessageBox.Show(this, error.Message, "Preference was not saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Sets each loaded set's UnavailableReason, where an empty string means the set can rotate
        /// in the current mode. If the exclusions file cannot be read, every set is marked
        /// unavailable rather than shown as available.
        /// </summary>
        private void UpdateEligibility()
        {
            HashSet<string> exclusions;
            try { exclusions = ReadPreferenceList(exclusionsPath); }
            catch { foreach (SetValidation item in currentResults) item.UnavailableReason = "Exclusions could not be read"; return; }
            foreach (SetValidation item in currentResults)
            {
                // An exclusion key is a monitor's HardwareId, "|", the set Id, "/" and that
                // monitor's file name. Only the first excluded monitor's role is reported, and the
                // whole set is skipped.
                string excluded = RequiredArtwork
                    .Where(delegate(MonitorArtwork art) { return exclusions.Contains(art.HardwareId + "|" + item.Definition.Id + "/" + art.Filename); })
                    .Select(delegate(MonitorArtwork art) { return art.Role; })
                    .FirstOrDefault();
                // The reasons follow a fixed precedence: invalid, then not live, then excluded,
                // then disabled, then outside the arc chosen for Arc mode. For example, an enabled
                // live set whose arc differs from the saved arc while the mode is Arc is marked
                // outside the selected story arc.
                item.UnavailableReason = !item.IsValid ? "Invalid: " + item.Message : !item.Definition.IsLive ? "Manual viewing only" : excluded != null ? "Excluded: " + excluded + " image (whole set skipped)" : (!item.Enabled ? "Disabled" : ((currentSettings != null && currentSettings.Mode == "Arc" && !string.Equals(item.Definition.Arc, currentSettings.Arc, StringComparison.OrdinalIgnoreCase)) ? "Outside the selected story arc" : ""));
            }
        }

        /// <summary>
        /// Called by the owner with the current playback state. It always updates the label and
        /// pause caption. It reloads preferences, settings and exclusions only when the state files
        /// have changed on disk or the tray's busy flag has flipped.
        /// </summary>
        internal void SynchronizePlayback(LibraryPlaybackState state)
        {
            if (formDisposing || IsDisposed) return;
            nowPlayingLabel.Text = "Now playing: " + state.Current + Environment.NewLine + state.Status + " · " + state.Countdown;
            pauseButton.Text = state.Paused ? "Resume" : "Pause";
            // A change in the busy flag alone must still rerender, because trayBusy is part of
            // every card stamp.
            bool busyChanged = trayBusy != state.Busy;
            trayBusy = state.Busy;
            // During a load or action the file-driven refresh waits, because ApplyLoadResult or
            // CompleteWallpaperAction will rerender anyway.
            if (loadInProgress || actionInProgress)
            {
                UpdateInteractionState();
                return;
            }
            try
            {
                // A file that is missing contributes "missing", so creating or deleting any of
                // these files also changes the fingerprint.
                string[] paths = { rotationStatePath, historyPath, disabledSetsPath, favoriteSetsPath, exclusionsPath, settingsPath };
                string fingerprint = string.Join("|", paths.Select(delegate(string path)
                {
                    if (!File.Exists(path)) return "missing";
                    return new FileInfo(path).LastWriteTimeUtc.Ticks + ":" + new FileInfo(path).Length;
                }).ToArray());
                if (fingerprint != stateFingerprint || busyChanged)
                {
                    stateFingerprint = fingerprint;
                    HashSet<string> disabled = ReadPreferenceList(disabledSetsPath);
                    HashSet<string> favorites = ReadPreferenceList(favoriteSetsPath);
                    foreach (SetValidation item in currentResults)
                    {
                        item.Enabled = item.Definition.IsLive && item.IsValid && !disabled.Contains(item.Definition.Id);
                        item.Favorite = item.Enabled && favorites.Contains(item.Definition.Id);
                    }
                    LoadSettingsControls();
                    LoadExclusions();
                    RenderCards(Math.Abs(setFlow.AutoScrollPosition.Y));
                }
                UpdateInteractionState();
            }
            catch (Exception ex)
            {
                // The fingerprint is cleared so the next call retries the refresh instead of
                // treating the files as already seen.
                stateFingerprint = null;
                actionStatusLabel.Text = "State refresh failed: " + ex.Message;
            }
        }

        private static Button CreateButton(string text, int width)
        {
            return new Button
            {
                Text = text,
                Width = width,
                Height = 31,
                BackColor = Color.FromArgb(86, 13, 18),
                ForeColor = Color.FromArgb(245, 245, 247),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Margin = new Padding(4)
            };
        }

        private static ComboBox CreateComboBox(int width, string accessibleName)
        {
            return new ComboBox
            {
                Width = width,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(28, 28, 34),
                ForeColor = Color.FromArgb(235, 235, 238),
                AccessibleName = accessibleName,
                Margin = new Padding(3)
            };
        }

        private static void AddLabeledControl(FlowLayoutPanel host, string labelText, Control control)
        {
            FlowLayoutPanel stack = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = new Padding(3, 0, 7, 0)
            };
            Label label = new Label
            {
                Text = labelText,
                AutoSize = true,
                ForeColor = Color.FromArgb(205, 205, 210),
                Margin = new Padding(3, 0, 3, 2)
            };
            stack.Controls.Add(label);
            stack.Controls.Add(control);
            host.Controls.Add(stack);
        }

        /// <summary>
        /// Unknown or empty modes map to index 0, and IndexToMode turns every index other than 1
        /// and 2 into Shuffle.
        /// </summary>
        private static int ModeToIndex(string mode)
        {
            if (string.Equals(mode, "Story", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(mode, "Arc", StringComparison.OrdinalIgnoreCase)) return 2;
            return 0;
        }

        private static string IndexToMode(int index)
        {
            if (index == 1) return "Story";
            if (index == 2) return "Arc";
            return "Shuffle";
        }

        /// <summary>
        /// Maps a hardware id from an exclusion line to the same Role text used in RequiredArtwork.
        /// Unknown ids are shown unchanged.
        /// </summary>
        private static string GetMonitorRole(string hardwareId)
        {
            switch (hardwareId.ToUpperInvariant())
            {
                case "SAM7089": return "Primary lower-right";
                case "ACR03F0": return "Lower-left";
                case "BVT623C": return "Upper-left";
                case "SAM711A": return "Ultrawide upper-right";
                default: return hardwareId;
            }
        }

        /// <summary>
        /// Describes one required image: the monitor's hardware id used in exclusion keys, the file
        /// name inside each set folder, the label drawn on the preview and the exact pixel size the
        /// image must have.
        /// </summary>
        internal sealed class MonitorArtwork
        {
            internal readonly string HardwareId;
            internal readonly string Filename;
            internal readonly string Role;
            internal readonly int Width;
            internal readonly int Height;

            internal MonitorArtwork(string hardwareId, string filename, string role, int width, int height)
            {
                HardwareId = hardwareId;
                Filename = filename;
                Role = role;
                Width = width;
                Height = height;
            }
        }

        /// <summary>
        /// Holds one set's load outcome together with its preview. The Enabled, Favorite and
        /// UnavailableReason fields change after loading as preferences change.
        /// </summary>
        private sealed class SetValidation
        {
            internal readonly WallpaperSetDefinition Definition;
            internal readonly string DirectoryPath;
            internal readonly bool IsValid;
            internal readonly string Message;
            internal readonly Bitmap Preview;
            internal bool Enabled;
            internal bool Favorite;
            /// <summary>
            /// Starts out non-empty, so a set does not count as available until UpdateEligibility
            /// has run.
            /// </summary>
            internal string UnavailableReason = "Checking availability";
            internal bool Available { get { return UnavailableReason.Length == 0; } }

            internal SetValidation(WallpaperSetDefinition definition, string directoryPath, bool isValid, string message, Bitmap preview)
            {
                Definition = definition;
                DirectoryPath = directoryPath;
                IsValid = isValid;
                Message = message;
                Preview = preview;
            }
        }

        private sealed class LibraryLoadResult
        {
            internal readonly IList<WallpaperSetDefinition> Catalog;
            internal readonly List<SetValidation> Results;
            private int previewsDisposed;

            internal LibraryLoadResult(IList<WallpaperSetDefinition> catalog, List<SetValidation> results)
            {
                Catalog = catalog;
                Results = results;
            }

            internal void DisposePreviews()
            {
                // The atomic exchange lets only the first caller free the bitmaps, even when two
                // threads call at once.
                if (Interlocked.Exchange(ref previewsDisposed, 1) == 0)
                    WallpaperLibraryForm.DisposeValidationPreviews(Results);
            }
        }

        private sealed class CachedThumbnail
        {
            internal readonly string Fingerprint;
            internal readonly Bitmap Image;

            internal CachedThumbnail(string fingerprint, Bitmap image)
            {
                Fingerprint = fingerprint;
                Image = image;
            }
        }

        private sealed class IntervalOption
        {
            internal readonly int Minutes;

            internal IntervalOption(int minutes)
            {
                Minutes = minutes;
            }

            /// <summary>
            /// Whole hours of 60 minutes or more show in hours, so 120 shows as "2 hours" and 90 as
            /// "90 min".
            /// </summary>
            public override string ToString()
            {
                if (Minutes == 1440) return "24 hours";
                if (Minutes >= 60 && Minutes % 60 == 0) return (Minutes / 60) + " hours";
                return Minutes + " min";
            }
        }

        private sealed class ExclusionDisplay
        {
            internal readonly string Label;
            internal readonly string RawLine;

            internal ExclusionDisplay(string label, string rawLine)
            {
                Label = label;
                RawLine = rawLine;
            }

            /// <summary>
            /// The ListBox shows this label, while removal uses RawLine so that the exact stored
            /// text is matched.
            /// </summary>
            public override string ToString() { return Label; }
        }

        /// <summary>
        /// Only CurrentSet is read from the rotation state JSON, for the CURRENT badge.
        /// </summary>
        private sealed class RotationStateSummary
        {
            public string CurrentSet { get; set; }
        }
    }
}
