/*
 * Shows one image file at full size in a window that starts decoding it on a background task once
 * shown, then toggles between a zoomed fit-to-window view and a scrollable one-to-one view.
 * BeginLoad hands the decode to WallpaperSetDetailForm.LoadDetachedImage, and its continuation
 * returns to the UI thread to install the bitmap or report the error. LayoutImage is the one place
 * that sizes the picture box and enables the toggle buttons. The buttons, the F and 0 keys and
 * viewport resizes all go through it. Dispose cancels a pending load, and the continuation checks
 * the disposing flag, so a bitmap that arrives after closing is freed instead of shown.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CrimsonObsidian
{
    /// <summary>
    /// Read-only viewer for one image file. It owns the loaded bitmap, its font, its icon and the
    /// pending load's token source, and releases all four in Dispose.
    /// </summary>
    internal sealed class FullResolutionImageForm : Form
    {
        readonly string imagePath;
        readonly Panel viewport;
        readonly PictureBox imageBox;
        readonly Label statusLabel;
        readonly Button fitButton;
        readonly Button actualButton;
        readonly Font viewerFont;
        /// <summary>
        /// Token source of the load in progress, or null. The continuation and Dispose both clear
        /// it, and whichever runs first disposes it.
        /// </summary>
        CancellationTokenSource cancellation;
        bool fitMode = true;
        /// <summary>
        /// Set by the first Dispose(true). It stops a late continuation from touching controls and
        /// keeps cleanup from running twice.
        /// </summary>
        bool formDisposing;

        internal FullResolutionImageForm(string path, string setTitle, string role)
        {
            imagePath = path;
            viewerFont = new Font("Segoe UI", 9F);
            Text = setTitle + " - " + role + " (Full Resolution)";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(720, 500);
            Size = new Size(1180, 760);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(5, 5, 6);
            ForeColor = Color.FromArgb(225, 225, 230);
            Font = viewerFont;
            // KeyPreview lets the form's KeyDown see F and 0 even while a toolbar button has
            // focus.
            KeyPreview = true;

            Panel toolbar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 56,
                Padding = new Padding(14, 10, 14, 9),
                BackColor = Color.FromArgb(14, 14, 18)
            };
            fitButton = CreateButton("&Fit", 90);
            fitButton.Dock = DockStyle.Left;
            fitButton.Click += delegate { SetFitMode(true); };
            actualButton = CreateButton("&100%", 90);
            actualButton.Dock = DockStyle.Left;
            actualButton.Click += delegate { SetFitMode(false); };
            Button closeButton = CreateButton("&Close", 90);
            closeButton.Dock = DockStyle.Right;
            closeButton.DialogResult = DialogResult.Cancel;
            statusLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                AutoEllipsis = true,
                Text = "Loading full-resolution image...",
                ForeColor = Color.FromArgb(190, 190, 198),
                AccessibleName = "Image inspection status"
            };
            // Docking runs in reverse order of adding. The label, added first, fills only what the
            // buttons leave, and Fit ends up leftmost with 100% to its right.
            toolbar.Controls.Add(statusLabel);
            toolbar.Controls.Add(actualButton);
            toolbar.Controls.Add(fitButton);
            toolbar.Controls.Add(closeButton);
            // Escape activates the Close button.
            CancelButton = closeButton;

            viewport = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.Black,
                Padding = new Padding(8)
            };
            imageBox = new PictureBox
            {
                BackColor = Color.Black,
                SizeMode = PictureBoxSizeMode.Zoom,
                AccessibleName = role + " full-resolution image",
                AccessibleDescription = "Inspection only. Use Fit or 100 percent; no wallpaper action is available."
            };
            viewport.Controls.Add(imageBox);
            Controls.Add(viewport);
            // The toolbar is added last, so it takes the top strip before the viewport fills the
            // rest.
            Controls.Add(toolbar);

            // Only fit mode depends on the viewport size. At 100% the bounds come from the image
            // alone.
            viewport.Resize += delegate { if (fitMode) LayoutImage(); };
            // Loading starts at Shown, so the window appears first with the loading text.
            Shown += delegate { BeginLoad(); };
            KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.F)
                {
                    SetFitMode(true);
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.D0 || e.KeyCode == Keys.NumPad0)
                {
                    SetFitMode(false);
                    e.Handled = true;
                }
            };
        }

        void BeginLoad()
        {
            // The local copy lets the continuation tell whether the field still refers to its own
            // source.
            CancellationTokenSource tokenSource = new CancellationTokenSource();
            cancellation = tokenSource;
            CancellationToken token = tokenSource.Token;
            Task<Bitmap> loadTask = Task.Factory.StartNew(
                delegate
                {
                    return WallpaperSetDetailForm.LoadDetachedImage(
                        imagePath,
                        int.MaxValue,
                        int.MaxValue,
                        token);
                },
                token,
                TaskCreationOptions.None,
                TaskScheduler.Default);
            // FromCurrentSynchronizationContext captures the UI context, since BeginLoad runs from
            // Shown. The continuation can then update controls directly.
            loadTask.ContinueWith(
                delegate(Task<Bitmap> completed)
                {
                    // If Dispose has already taken and disposed this source, the field no longer
                    // matches, and the source is left alone.
                    if (object.ReferenceEquals(cancellation, tokenSource))
                    {
                        cancellation = null;
                        tokenSource.Dispose();
                    }
                    if (completed.Status == TaskStatus.RanToCompletion)
                    {
                        Bitmap loaded = completed.Result;
                        // The form closed while decoding, so nothing will display or own this
                        // bitmap. It is released here.
                        if (IsDisposed || formDisposing)
                        {
                            loaded.Dispose();
                            return;
                        }
                        // The previous image is disposed only after the swap, so the box never
                        // holds a disposed image.
                        Image oldImage = imageBox.Image;
                        imageBox.Image = loaded;
                        if (oldImage != null) oldImage.Dispose();
                        statusLabel.Text = loaded.Width + " x " + loaded.Height +
                            " pixels - inspection only";
                        LayoutImage();
                    }
                    else if (completed.IsFaulted && !IsDisposed && !formDisposing)
                    {
                        // GetBaseException unwraps the task's AggregateException, so the loader's
                        // own message is shown.
                        Exception error = completed.Exception == null
                            ? null
                            : completed.Exception.GetBaseException();
                        statusLabel.ForeColor = Color.FromArgb(255, 120, 130);
                        statusLabel.Text = error == null
                            ? "Image could not be loaded."
                            : "Image could not be loaded: " + error.Message;
                    }
                },
                TaskScheduler.FromCurrentSynchronizationContext());
        }

        void SetFitMode(bool fit)
        {
            fitMode = fit;
            LayoutImage();
        }

        void LayoutImage()
        {
            Image image = imageBox.Image;
            // The button for the current mode is disabled. Both stay disabled until an image is
            // present.
            fitButton.Enabled = image != null && !fitMode;
            actualButton.Enabled = image != null && fitMode;
            if (image == null)
            {
                imageBox.Bounds = Rectangle.Empty;
                return;
            }
            if (fitMode)
            {
                // Resetting the scroll offset left from a 100% view keeps the box at the padded
                // corner. For example, a 1000x600 client gives a 984x584 box at (8,8), and Zoom
                // letterboxes the image inside it.
                viewport.AutoScrollPosition = Point.Empty;
                imageBox.SizeMode = PictureBoxSizeMode.Zoom;
                imageBox.Bounds = new Rectangle(
                    8,
                    8,
                    Math.Max(1, viewport.ClientSize.Width - 16),
                    Math.Max(1, viewport.ClientSize.Height - 16));
            }
            else
            {
                imageBox.SizeMode = PictureBoxSizeMode.Normal;
                // The box is as large as the image, so AutoScroll adds scrollbars when it
                // overflows. A 4000x3000 image gets a 4000x3000 box at (8,8).
                imageBox.Bounds = new Rectangle(8, 8, image.Width, image.Height);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // True only for the first explicit disposal. The finalizer path, where disposing is
            // false, skips managed cleanup.
            bool firstDispose = disposing && !formDisposing;
            if (firstDispose)
            {
                formDisposing = true;
                // Clearing the field before cancelling makes the continuation's ReferenceEquals
                // check fail, so it does not dispose the source a second time.
                CancellationTokenSource tokenSource = cancellation;
                cancellation = null;
                if (tokenSource != null)
                {
                    tokenSource.Cancel();
                    tokenSource.Dispose();
                }
                Image image = imageBox.Image;
                imageBox.Image = null;
                if (image != null) image.Dispose();
            }
            base.Dispose(disposing);
            // The font and icon are disposed after base.Dispose so no control still uses them
            // while being torn down.
            if (firstDispose) { viewerFont.Dispose(); Icon.Dispose(); }
        }

        /// <summary>
        /// Builds a flat, fixed-height button in the viewer's dark red style. The caller sets
        /// docking and click handling.
        /// </summary>
        internal static Button CreateButton(string text, int width)
        {
            return new Button
            {
                Text = text,
                Width = width,
                Height = 34,
                BackColor = Color.FromArgb(86, 13, 18),
                ForeColor = Color.FromArgb(245, 245, 247),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Margin = new Padding(4)
            };
        }
    }
}
