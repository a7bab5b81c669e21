/*
 * Shows a list of wallpaper chapters one at a time in a window, with a header of text, a row of
 * clickable image panels and a toolbar for moving between chapters and applying the shown one.
 * Moving to a chapter refreshes the labels and button states, then starts one background load per
 * panel that reads the image and scales it down before handing it to the UI thread. All loads for
 * a chapter share one cancellation source, and the next chapter change or the close cancels it and
 * frees the bitmaps. The host keeps the shown flags current through SynchronizeSetState, gates
 * applying through SetHostInteractionEnabled, and runs the apply through a callback delegate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CrimsonObsidian
{
    /// <summary>
    /// Field order matches the native layout of a left/top/right/bottom rectangle, so it marshals
    /// by value from GetMonitorRect.
    /// </summary>
    internal struct DisplayRect { internal int Left; internal int Top; internal int Right; internal int Bottom; }

    /// <summary>
    /// Because this is a ComImport interface, its methods bind to native vtable slots in
    /// declaration order, so reordering or inserting a member would call a different native method;
    /// without PreserveSig, a failing HRESULT from any call is thrown as an exception.
    /// </summary>
    [ComImport]
    [Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDesktopWallpaper
    {
        void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorId, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);
        /// <summary>
        /// The runtime turns the returned native string into a managed string and frees the native
        /// buffer with CoTaskMemFree.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorId);
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetMonitorDevicePathAt(uint index);
        uint GetMonitorDevicePathCount();
        DisplayRect GetMonitorRect([MarshalAs(UnmanagedType.LPWStr)] string monitorId);
    }

    /// <summary>
    /// The completion callback passed by ApplyShown writes to controls directly, so the host must
    /// invoke it on the UI thread.
    /// </summary>
    internal delegate void WallpaperDetailApplyAction(
        WallpaperSetDetailItem item,
        Action<WallpaperActionResult> completed
    );

    internal delegate void WallpaperPreviousAction(Action<WallpaperActionResult> completed);

    internal delegate void WallpaperSetAction(
        string setId,
        Action<WallpaperActionResult> completed
    );

    /// <summary>
    /// One chapter as the Library saw it when the detail window opened. Only Enabled and
    /// IsCurrent follow later changes.
    /// </summary>
    internal sealed class WallpaperSetDetailItem
    {
        internal readonly WallpaperSetDefinition Definition;
        internal readonly string DirectoryPath;
        /// <summary>
        /// False keeps the apply button disabled and appends the Message text to the story beat in
        /// red.
        /// </summary>
        internal readonly bool IsValid;
        internal readonly string Message;
        /// <summary>
        /// Shown in the meta line only when the definition is live; otherwise this form ignores it.
        /// </summary>
        internal bool Enabled;
        /// <summary>
        /// Set on every item whose id matches the current id case-insensitively, which appends
        /// CURRENT to the title.
        /// </summary>
        internal bool IsCurrent;

        internal WallpaperSetDetailItem(WallpaperSetDefinition definition, string directoryPath, bool isValid, string message, bool enabled, bool isCurrent)
        {
            Definition = definition;
            DirectoryPath = directoryPath;
            IsValid = isValid;
            Message = message;
            Enabled = enabled;
            IsCurrent = isCurrent;
        }
    }

    /// <summary>
    /// Shows one chapter at a time with its four panels laid out as the monitors stand. Panel
    /// images load off the UI thread and are dropped when the window moves on or closes.
    /// </summary>
    internal sealed class WallpaperSetDetailForm : Form
    {
        /// <summary>
        /// A private copy, so later changes to the caller's list cannot shift what index points at.
        /// </summary>
        readonly List<WallpaperSetDetailItem> items;
        readonly WallpaperDetailApplyAction applyAction;
        readonly Label titleLabel;
        readonly Label metaLabel;
        readonly Label storyLabel;
        readonly Label statusLabel;
        readonly Panel panelHost;
        readonly PictureBox[] panels;
        readonly Button previousButton;
        readonly Button nextButton;
        readonly Button applyButton;
        readonly Font detailFont = new Font("Segoe UI", 9F);
        readonly Font titleFont = new Font("Segoe UI Semibold", 15F);
        /// <summary>
        /// Token source shared by the panel loads of the shown chapter; it is replaced on each
        /// chapter change and is null after DropImages.
        /// </summary>
        CancellationTokenSource imageCancellation;
        int index;
        bool hostInteractive = true;
        bool applying;
        /// <summary>
        /// Set on the first managed Dispose, so image continuations and the apply callback that
        /// arrive during teardown do nothing.
        /// </summary>
        bool formDisposing;

        internal WallpaperSetDetailForm(IList<WallpaperSetDetailItem> detailItems, int initialIndex, WallpaperDetailApplyAction apply)
        {
            items = new List<WallpaperSetDetailItem>(detailItems);
            applyAction = apply;
            Text = "Crimson Obsidian - Chapter Details";
            // The form owns this icon and disposes it in Dispose.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(820, 600);
            Size = new Size(1120, 780);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(5, 5, 6);
            ForeColor = Color.FromArgb(225, 225, 230);
            Font = detailFont;
            // Lets the form's KeyDown see the arrow keys before the focused button does.
            KeyPreview = true;

            Panel header = new Panel { Dock = DockStyle.Top, Height = 150, Padding = new Padding(18, 10, 18, 6), BackColor = Color.FromArgb(11, 11, 14) };
            titleLabel = new Label { Dock = DockStyle.Top, Height = 34, Font = titleFont, ForeColor = Color.FromArgb(245, 72, 84), AutoEllipsis = true, AccessibleName = "Chapter title" };
            metaLabel = new Label { Dock = DockStyle.Top, Height = 24, AutoEllipsis = true, ForeColor = Color.FromArgb(190, 190, 198), AccessibleName = "Chapter arc and status" };
            storyLabel = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, AccessibleName = "Story beat" };
            // Docking runs in reverse add order, so the fill label goes first.
            header.Controls.Add(storyLabel);
            header.Controls.Add(metaLabel);
            header.Controls.Add(titleLabel);

            Panel toolbar = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(14, 10, 14, 9), BackColor = Color.FromArgb(14, 14, 18) };
            previousButton = FullResolutionImageForm.CreateButton("< &Previous chapter", 160);
            previousButton.Dock = DockStyle.Left;
            previousButton.Click += delegate { ShowChapter(index - 1); };
            nextButton = FullResolutionImageForm.CreateButton("&Next chapter >", 160);
            nextButton.Dock = DockStyle.Left;
            nextButton.Click += delegate { ShowChapter(index + 1); };
            applyButton = FullResolutionImageForm.CreateButton("&Apply set now", 135);
            applyButton.Dock = DockStyle.Right;
            applyButton.Click += delegate { ApplyShown(); };
            statusLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true, AccessibleName = "Chapter action status" };
            toolbar.Controls.Add(statusLabel);
            toolbar.Controls.Add(nextButton);
            toolbar.Controls.Add(previousButton);
            toolbar.Controls.Add(applyButton);

            panelHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
            panels = new PictureBox[WallpaperLibraryForm.RequiredArtwork.Length];
            for (int i = 0; i < panels.Length; i++)
            {
                // Copies the loop variable, so each click handler opens its own panel instead of
                // all of them sharing the final value of i.
                int panelIndex = i;
                panels[i] = new PictureBox { BackColor = Color.FromArgb(17, 17, 21), SizeMode = PictureBoxSizeMode.Zoom, Cursor = Cursors.Hand, AccessibleName = WallpaperLibraryForm.RequiredArtwork[i].Role + " panel" };
                panels[i].Click += delegate { OpenFullResolution(panelIndex); };
                panelHost.Controls.Add(panels[i]);
            }
            // Resizing only moves the boxes; bitmaps keep the size they were loaded at, and Zoom
            // mode scales them to fit.
            panelHost.Resize += delegate { LayoutPanels(); };
            // The fill host is added first, so the header and toolbar dock first and the host
            // takes the space left between them.
            Controls.Add(panelHost);
            Controls.Add(toolbar);
            Controls.Add(header);

            KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Left) { ShowChapter(index - 1); e.Handled = true; }
                else if (e.KeyCode == Keys.Right) { ShowChapter(index + 1); e.Handled = true; }
            };
            // Clamps the start position, so initialIndex 9 with 5 items gives 4 and a negative
            // value gives 0; an empty list also gives 0, which ShowChapter then rejects.
            index = Math.Max(0, Math.Min(initialIndex, items.Count - 1));
            // Loading waits for Shown, so the box sizes used as load limits come from the laid-out
            // window.
            Shown += delegate { ShowChapter(index); };
        }

        /// <summary>
        /// Goes to the first case-insensitive id match and reloads its panels even when it is
        /// already shown; an unknown id is ignored.
        /// </summary>
        internal void NavigateTo(string setId)
        {
            int found = items.FindIndex(delegate(WallpaperSetDetailItem item) { return string.Equals(item.Definition.Id, setId, StringComparison.OrdinalIgnoreCase); });
            if (found >= 0) ShowChapter(found);
        }

        /// <summary>
        /// Ids missing from the dictionary, or a null dictionary, leave Enabled unchanged, while
        /// IsCurrent is recomputed for every item, so a null currentSetId clears it everywhere;
        /// only the text and buttons refresh, not the panels.
        /// </summary>
        internal void SynchronizeSetState(IDictionary<string, bool> enabledById, string currentSetId)
        {
            foreach (WallpaperSetDetailItem item in items)
            {
                bool enabled;
                if (enabledById != null && enabledById.TryGetValue(item.Definition.Id, out enabled)) item.Enabled = enabled;
                item.IsCurrent = string.Equals(item.Definition.Id, currentSetId, StringComparison.OrdinalIgnoreCase);
            }
            UpdateChapterText();
        }

        internal void SetHostInteractionEnabled(bool enabled)
        {
            hostInteractive = enabled;
            UpdateButtons();
        }

        /// <summary>
        /// Reads the file into memory first, so the returned bitmap holds no file open, and scales
        /// it down to fit the limits when it is larger.
        /// </summary>
        internal static Bitmap LoadDetachedImage(string path, int maxWidth, int maxHeight, CancellationToken token)
        {
            // Checks for cancellation before and after the file read, so a chapter change can skip
            // the decode.
            token.ThrowIfCancellationRequested();
            byte[] data = File.ReadAllBytes(path);
            token.ThrowIfCancellationRequested();
            // The bitmap is drawn into a new bitmap while the stream is still open, because GDI+
            // needs the source stream to stay open for the image's lifetime.
            using (MemoryStream stream = new MemoryStream(data))
            using (Image source = Image.FromStream(stream))
            {
                // The factor is capped at 1, so images are only shrunk; a 4000x2000 image with
                // 800x600 limits gets min(0.2, 0.3) = 0.2 and becomes 800x400.
                double scale = Math.Min(1d, Math.Min((double)maxWidth / source.Width, (double)maxHeight / source.Height));
                // Truncation can reach zero, as with 3000x2 at 0.2 giving a height of 0.4, so each
                // side is kept at least 1 pixel.
                Bitmap result = new Bitmap(Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)));
                try
                {
                    using (Graphics graphics = Graphics.FromImage(result))
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(source, 0, 0, result.Width, result.Height);
                    }
                    token.ThrowIfCancellationRequested();
                    return result;
                }
                catch
                {
                    result.Dispose();
                    throw;
                }
            }
        }

        void ShowChapter(int newIndex)
        {
            // Out-of-range requests are ignored silently, which makes the arrow keys do nothing at
            // either end of the list.
            if (formDisposing || newIndex < 0 || newIndex >= items.Count) return;
            index = newIndex;
            statusLabel.Text = "";
            UpdateChapterText();
            LoadPanels();
        }

        void UpdateChapterText()
        {
            if (formDisposing || items.Count == 0) return;
            WallpaperSetDetailItem item = items[index];
            titleLabel.Text = item.Definition.Id.ToUpperInvariant() + "  ·  " + item.Definition.Title + (item.IsCurrent ? "  ·  CURRENT" : "");
            // For example, index 2 of 7 items reads "Chapter 3 of 7"; the Enabled or Disabled part
            // appears only for live definitions.
            metaLabel.Text = item.Definition.Arc + "  ·  " + item.Definition.Status.ToUpperInvariant() + (item.Definition.IsLive ? (item.Enabled ? " · Enabled" : " · Disabled") : "") + "  ·  Chapter " + (index + 1) + " of " + items.Count;
            storyLabel.Text = item.IsValid ? item.Definition.StoryBeat : item.Definition.StoryBeat + Environment.NewLine + Environment.NewLine + "INVALID · " + item.Message;
            storyLabel.ForeColor = item.IsValid ? Color.FromArgb(225, 225, 230) : Color.FromArgb(255, 110, 120);
            UpdateButtons();
        }

        void UpdateButtons()
        {
            if (formDisposing || items.Count == 0) return;
            WallpaperSetDetailItem item = items[index];
            previousButton.Enabled = index > 0;
            nextButton.Enabled = index < items.Count - 1;
            // Apply needs a host action, an interactive host, no apply in progress, a valid item
            // and a definition that is not archived.
            applyButton.Enabled = applyAction != null && hostInteractive && !applying && item.IsValid && !item.Definition.IsArchived;
        }

        void LayoutPanels()
        {
            // Assumes PhysicalPanelBounds returns at least one rectangle per panel, in the same
            // order as RequiredArtwork.
            Rectangle[] bounds = WallpaperLibraryForm.PhysicalPanelBounds(panelHost.ClientSize);
            for (int i = 0; i < panels.Length; i++) panels[i].Bounds = bounds[i];
        }

        void LoadPanels()
        {
            // Cancels the previous chapter's loads and frees its bitmaps before new ones start.
            DropImages();
            WallpaperSetDetailItem item = items[index];
            CancellationTokenSource tokenSource = new CancellationTokenSource();
            // Stored so the next DropImages can cancel this chapter's loads, while each
            // continuation keeps its own token to test later.
            imageCancellation = tokenSource;
            CancellationToken token = tokenSource.Token;
            for (int i = 0; i < panels.Length; i++)
            {
                PictureBox box = panels[i];
                string path = Path.Combine(item.DirectoryPath, WallpaperLibraryForm.RequiredArtwork[i].Filename);
                // The current box size becomes the scale limit, kept at least 1 pixel so a
                // collapsed box still loads.
                Size limit = new Size(Math.Max(1, box.Width), Math.Max(1, box.Height));
                // The continuation runs on the synchronization context captured here, so
                // LoadPanels must be called on the UI thread for box.Image to be set safely.
                Task.Factory.StartNew(delegate { return LoadDetachedImage(path, limit.Width, limit.Height, token); }, token, TaskCreationOptions.None, TaskScheduler.Default)
                    .ContinueWith(delegate(Task<Bitmap> completed)
                    {
                        // A faulted or cancelled load, such as a missing file, leaves that panel
                        // blank with no message.
                        if (completed.Status != TaskStatus.RanToCompletion) return;
                        // A chapter change or close cancelled the token; the late bitmap is freed.
                        if (token.IsCancellationRequested || formDisposing || IsDisposed) { completed.Result.Dispose(); return; }
                        // From here the box holds the bitmap, and DropImages disposes it.
                        box.Image = completed.Result;
                    }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        void DropImages()
        {
            CancellationTokenSource tokenSource = imageCancellation;
            // The field is cleared before cancelling, so nothing reached through it can touch a
            // disposed source.
            imageCancellation = null;
            if (tokenSource != null) { tokenSource.Cancel(); tokenSource.Dispose(); }
            foreach (PictureBox box in panels)
            {
                Image image = box.Image;
                // The box lets go of the image before it is disposed, so it never paints a freed
                // bitmap.
                box.Image = null;
                if (image != null) image.Dispose();
            }
        }

        void OpenFullResolution(int panelIndex)
        {
            WallpaperSetDetailItem item = items[index];
            string path = Path.Combine(item.DirectoryPath, WallpaperLibraryForm.RequiredArtwork[panelIndex].Filename);
            // Checked here because a failed background load only leaves the panel blank.
            if (!File.Exists(path)) { statusLabel.Text = "This panel's image is missing."; return; }
            // Modal; the viewer is disposed as soon as it closes.
            using (FullResolutionImageForm viewer = new FullResolutionImageForm(path, item.Definition.Title, WallpaperLibraryForm.RequiredArtwork[panelIndex].Role))
                viewer.ShowDialog(this);
        }

        void ApplyShown()
        {
            // Re-checks the same conditions as the button state, so a call while applying, or
            // while applying is not allowed, does nothing.
            if (!applyButton.Enabled) return;
            WallpaperSetDetailItem item = items[index];
            // Keeps apply disabled until the host's callback arrives.
            applying = true;
            UpdateButtons();
            statusLabel.ForeColor = Color.FromArgb(205, 205, 210);
            statusLabel.Text = "Applying " + item.Definition.Title + "...";
            applyAction(item, delegate(WallpaperActionResult result)
            {
                // After the form closes the result is dropped; applying stays set, which no longer
                // matters.
                if (formDisposing || IsDisposed) return;
                applying = false;
                statusLabel.ForeColor = result.Succeeded ? Color.FromArgb(190, 215, 195) : Color.FromArgb(255, 110, 120);
                // Expects a non-null Message; an empty one falls back to a default text chosen by
                // success.
                statusLabel.Text = result.Message.Length > 0 ? result.Message : (result.Succeeded ? "Wallpaper change completed." : "Wallpaper change failed.");
                UpdateButtons();
            });
        }

        protected override void Dispose(bool disposing)
        {
            // Dispose can run more than once, so only the first managed pass drops the images and
            // frees resources; formDisposing is set before base.Dispose so callbacks during
            // teardown return early.
            bool firstDispose = disposing && !formDisposing;
            if (firstDispose)
            {
                formDisposing = true;
                DropImages();
            }
            base.Dispose(disposing);
            if (firstDispose)
            {
                // Fonts and icon are freed only after base.Dispose has released the controls that
                // use them.
                detailFont.Dispose();
                titleFont.Dispose();
                Icon.Dispose();
            }
        }
    }
}
