/*
 * Runs the tray program and lets the user assign physical displays to four artwork roles. Main
 * keeps one tray per session with a named mutex. A later launch with --library sets a named
 * auto-reset event that is handed to the tray context, and a manual-reset event is set once the
 * context is built. DisplayMappingStore suggests and validates role-to-display maps.
 * DisplayMappingForm shows the connected displays, fills one combo per role from a saved,
 * in-progress or suggested map, and writes display-mapping.json after validating against a fresh
 * enumeration. DisplayLayoutPreview draws the monitor arrangement and marks the assigned displays.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace CrimsonObsidian {
    internal sealed class ProcessRunResult { internal int ExitCode { get; set; } internal string Output { get; set; } internal string Error { get; set; } internal bool TimedOut { get; set; } internal bool Cancelled { get; set; } }
    internal sealed class TrayHealthRecord { public string LastOutcome { get; set; } public string LastSuccessAt { get; set; } public string LastErrorAt { get; set; } public string LastError { get; set; } public string LastWaitingAt { get; set; } public string LastWaitingReason { get; set; } public string LastTrigger { get; set; } public string LastRequestId { get; set; } }
    internal sealed class AssignmentInfo { internal string HardwareId { get; set; } internal string Role { get; set; } internal string Key { get; set; } internal string Set { get; set; } internal string SetTitle { get; set; } internal string Filename { get; set; } }
    internal static class Program {
        /// <summary>
        /// The --setup flag is matched case-insensitively anywhere in args. In that mode the wizard
        /// runs with two null arguments and Main returns without touching any named event or mutex.
        /// </summary>
        [STAThread] private static void Main(string[] args) {
            if(Array.Exists(args, delegate(string argument) { return string.Equals(argument, "--setup", StringComparison.OrdinalIgnoreCase); })) {
                // Setup mode stays outside of the single-instance gates so the
                // display wizard can run without claiming the mutex first.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new SetupWizardForm(null, null));
                return;
            }
            // Read before the mutex check so that a losing instance still knows whether to forward
            // a Library request to the running tray.
            bool showLibrary = Array.Exists(args, delegate(string argument) { return string.Equals(argument, "--library", StringComparison.OrdinalIgnoreCase); });
            // Named system events provide the classic Windows expected behavior:
            // a Library launcher brings the already running tray Library forward
            // instead of doing nothing because another process won the mutex.
            EventWaitHandle libraryRequest = null;
            bool requestEventCreatedNew;
            // Every launch opens or creates the same session-local event, so the owner and a later
            // launcher share one kernel object. Auto-reset means each Set releases a single waiter
            // and then clears itself.
            libraryRequest = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\CrimsonObsidianShowLibrary", out requestEventCreatedNew);
            try {
            // The mutex is the cross-process ownership signal. A second launch
            // hands its Library request back to the winner.
            bool first;
            // Requests initial ownership. The first flag is true only when this call created the
            // mutex, so any later launch in the same session sees false.
            using(Mutex singleInstance=new Mutex(true,"Local\\CrimsonObsidianTray",out first)) {
                // A losing launch signals only when --library was passed; otherwise it exits
                // quietly. In both cases the outer finally still disposes the request handle.
                if(!first) { if(showLibrary) libraryRequest.Set(); return; }
                bool readyCreatedNew;
                // Manual-reset, so the event stays set for any number of waiters until it is
                // explicitly reset.
                using(EventWaitHandle readySignal=new EventWaitHandle(false,EventResetMode.ManualReset,"Local\\CrimsonObsidianTrayReady",out readyCreatedNew)) {
                // The named event may already exist in a set state if another process still holds
                // a handle, so it is cleared before the context is constructed.
                readySignal.Reset();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                TrayApplicationContext context=new TrayApplicationContext(showLibrary,libraryRequest);
                // Readiness is signalled once the tray context is constructed.
                readySignal.Set();
                // The finally clears readiness even if the message loop throws, so waiters never
                // see a tray that has stopped as ready.
                try { Application.Run(context); }
                finally { readySignal.Reset(); }
                }
            }
            } finally { if(libraryRequest!=null) libraryRequest.Dispose(); }
        }
    }
    /// <summary>
    /// Public get/set properties are what JavaScriptSerializer reads and writes. Because the
    /// constructor sets CyclePanels to true, a saved file that lacks that field loads with cycling
    /// enabled.
    /// </summary>
    internal sealed class DisplayMappingDocument { public int SchemaVersion { get; set; } public Dictionary<string,string> Roles { get; set; } public bool CyclePanels { get; set; } public DisplayMappingDocument() { CyclePanels=true; } }
    internal static class DisplayMappingStore {
        /// <summary>
        /// Index-aligned with RoleNames and the form's combo boxes. Suggest treats index 0 as the
        /// primary role and index 3 as the ultrawide role.
        /// </summary>
        internal static readonly string[] RoleIds=new string[]{"SAM7089","ACR03F0","BVT623C","SAM711A"};
        internal static readonly string[] RoleNames=new string[]{"Panel 1: Principal Evidence (16:9 · Primary)","Panel 2: Transitional Mechanism (16:9 · Lower-left)","Panel 3: System Context (16:9 · Upper-left)","Panel 4: Panoramic Reveal (21:9 · Ultrawide)"};
        /// <summary>
        /// Fills roles in several passes and removes each chosen display from the pool, so no
        /// display is used twice. A role with no candidate stays "" (Not used).
        /// </summary>
        internal static DisplayMappingDocument Suggest(IList<DisplayTarget> displays) {
            // Preserve physical monitors by their stable display paths. Never clone one
            // target to satisfy a role; if two monitors are identical, leave the
            // choice to the user.
            var document=new DisplayMappingDocument { SchemaVersion=1, CyclePanels=true, Roles=DisplayMappingStore.RoleIds.ToDictionary(delegate(string id) { return id; }, delegate(string id) { return ""; }) };
            // Drops displays without a path and keeps only the first display for each path,
            // compared case-insensitively.
            var unassigned=displays.Where(delegate(DisplayTarget d) { return !string.IsNullOrEmpty(d.Path); }).GroupBy(delegate(DisplayTarget d) { return d.Path; }, StringComparer.OrdinalIgnoreCase).Select(delegate(IGrouping<string,DisplayTarget> group) { return group.First(); }).ToList();
            foreach(string role in DisplayMappingStore.RoleIds) {
                // A role is matched when its id appears anywhere in a display path. It is assigned
                // only on exactly one match: if two connected paths both contain SAM7089, this
                // pass assigns neither.
                DisplayTarget[] exact=unassigned.Where(delegate(DisplayTarget d) { return d.Path.IndexOf(role,StringComparison.OrdinalIgnoreCase)>=0; }).ToArray();
                if(exact.Length==1) { document.Roles[role]=exact[0].Path; unassigned.Remove(exact[0]); }
            }
            // Primary fallback: the display whose bounds contain (0,0), which is the origin of the
            // Windows primary monitor; otherwise the first remaining display.
            if(document.Roles[DisplayMappingStore.RoleIds[0]]=="" && unassigned.Count>0) {
                DisplayTarget primary=unassigned.FirstOrDefault(delegate(DisplayTarget d) { return d.Bounds.Contains(0,0); }) ?? unassigned[0];
                document.Roles[DisplayMappingStore.RoleIds[0]]=primary.Path; unassigned.Remove(primary);
            }
            if(document.Roles[DisplayMappingStore.RoleIds[3]]=="") {
                // Width/height above 2.0 counts as ultrawide. For example, 3440x1440 gives 2.39
                // and qualifies, while 2560x1440 gives 1.78 and does not. The Height>0 test avoids
                // dividing by zero.
                DisplayTarget ultrawide=unassigned.FirstOrDefault(delegate(DisplayTarget d) { return d.Bounds.Height>0 && ((double)d.Bounds.Width/d.Bounds.Height)>2.0d; });
                if(ultrawide!=null) { document.Roles[DisplayMappingStore.RoleIds[3]]=ultrawide.Path; unassigned.Remove(ultrawide); }
            }
            // Role 3 is included so that, when no display is wide enough, it still takes a
            // leftover display after roles 1 and 2.
            foreach(string role in new string[] { DisplayMappingStore.RoleIds[1],DisplayMappingStore.RoleIds[2],DisplayMappingStore.RoleIds[3] }) {
                if(document.Roles[role]!="" || unassigned.Count==0) continue;
                // Picks the lowest display on the desktop first (largest Top), then the leftmost.
                // With one display at Top 0 and another at Top -1080, the one at Top 0 goes to
                // role 1.
                DisplayTarget next=unassigned.OrderByDescending(delegate(DisplayTarget d) { return d.Bounds.Top; }).ThenBy(delegate(DisplayTarget d) { return d.Bounds.Left; }).First();
                document.Roles[role]=next.Path; unassigned.Remove(next);
            }
            return document;
        }
        internal static void Validate(DisplayMappingDocument document,IEnumerable<string> connected) {
            // Structural checks come first, so a malformed document never reaches the per-key
            // checks below.
            if(document==null || document.SchemaVersion!=1 || document.Roles==null || document.Roles.Count!=4 || DisplayMappingStore.RoleIds.Any(delegate(string role) { return !document.Roles.ContainsKey(role); })) throw new InvalidDataException("The display mapping must contain all four artwork roles.");
            HashSet<string> assignedKeys=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> currentKeys=new HashSet<string>(connected,StringComparer.OrdinalIgnoreCase);
            // Both sets compare paths case-insensitively, matching how Suggest and the form
            // compare paths.
            foreach(string key in document.Roles.Values) {
                // Unused roles are intentional, not stale mappings.
                if(string.IsNullOrWhiteSpace(key)) continue;
                // The connected set comes from the caller. SaveMapping passes a fresh enumeration,
                // so a monitor unplugged since the form loaded is rejected here.
                if(!currentKeys.Contains(key)) throw new InvalidDataException("A selected display is disconnected. Refresh the display list.");
                if(!assignedKeys.Add(key)) throw new InvalidDataException("Choose a different display for each artwork role.");
            }
            // A map where every role is blank or whitespace is rejected even though it passes the
            // checks above.
            if(assignedKeys.Count==0) throw new InvalidDataException("Assign at least one artwork role to a display.");
        }
    }
    internal sealed class DisplayMappingForm : Form {
        /// <summary>
        /// displays is null until LoadDisplays succeeds and again after it fails; the Suggest and
        /// Save buttons both check for that.
        /// </summary>
        private readonly string mappingPath; private readonly ComboBox[] choices; private readonly CheckBox cyclePanelsBox; private readonly Label message; private List<DisplayTarget> displays; private readonly Func<List<DisplayTarget>> enumerateDisplays; private readonly bool firstRun;
        private readonly DisplayLayoutPreview preview;
        internal DisplayMappingForm(string stateRoot,Func<List<DisplayTarget>> displayProvider=null,bool setup=false) {
            firstRun=setup;
            // Injecting a provider lets a caller supply its own list; without one,
            // DisplayTarget.Enumerate is used.
            enumerateDisplays=displayProvider??new Func<List<DisplayTarget>>(DisplayTarget.Enumerate);
            mappingPath=Path.Combine(stateRoot,"display-mapping.json");
            Text=setup?"Crimson Obsidian - Set up your displays":"Crimson Obsidian - Displays"; Size=new Size(920,680);MinimumSize=new Size(780,620);AutoScaleMode=AutoScaleMode.Dpi;StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",10f);
            var root=new TableLayoutPanel { Dock=DockStyle.Fill,AutoScroll=true,Padding=new Padding(18),ColumnCount=2,RowCount=9 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,310f)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
            var help=new Label { AutoSize=true,Dock=DockStyle.Fill, Text="1. Check your display layout below.  2. Choose an artwork role for each display.  3. Save when ready.\nUse 1 to 4 displays; choose Not used for remaining roles. On 1- and 2-display setups, panel cycling steps through all 4 chapter artworks automatically."};
            root.Controls.Add(help,0,0); root.SetColumnSpan(help,2); root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            preview=new DisplayLayoutPreview { Dock=DockStyle.Fill,AccessibleName="Connected display layout" };
            root.Controls.Add(preview,0,1);root.SetColumnSpan(preview,2);root.RowStyles.Add(new RowStyle(SizeType.Absolute,150f));
            choices=new ComboBox[4];
            // Rows start at i+2 because the help text and the preview occupy rows 0 and 1. Any
            // selection change repaints the preview.
            for(int i=0;i<choices.Length;i++) { root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.Controls.Add(new Label { Text=DisplayMappingStore.RoleNames[i],AutoSize=true,Margin=new Padding(3,13,3,3) },0,i+2); choices[i]=new ComboBox { DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Top,AccessibleName=DisplayMappingStore.RoleNames[i],Margin=new Padding(3,10,3,3) }; choices[i].SelectedIndexChanged+=delegate { RefreshPreview(); }; root.Controls.Add(choices[i],1,i+2); }
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            cyclePanelsBox=new CheckBox { Text="Cycle through all 4 chapter panels before advancing to the next chapter on 1- and 2-display setups (recommended)",AutoSize=true,Checked=true,Margin=new Padding(3,8,3,4),AccessibleName="Cycle chapter panels on 1 and 2 displays" };
            // Row 6 is the first row after the four role rows (2 through 5).
            root.Controls.Add(cyclePanelsBox,0,6);root.SetColumnSpan(cyclePanelsBox,2);
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            message=new Label { AutoSize=true,Dock=DockStyle.Fill };
            root.Controls.Add(message,0,7);root.SetColumnSpan(message,2);
            var buttons=new FlowLayoutPanel { Dock=DockStyle.Fill,AutoSize=true };
            var refresh=new Button { Text="Refresh displays",AutoSize=true }; refresh.Click+=delegate { LoadDisplays(); };
            // Ignored while displays is null, because the suggestion needs a successful
            // enumeration.
            var suggest=new Button { Text="Suggest layout",AutoSize=true }; suggest.Click+=delegate { if(displays==null) return; SelectMapping(DisplayMappingStore.Suggest(displays)); message.Text="Suggested layout only. Review the choices, then save to use them."; };
            var save=new Button { Text=setup?"Save and finish":"Save mapping",AutoSize=true }; save.Click+=delegate { SaveMapping(); };
            var close=new Button { Text="Close",DialogResult=DialogResult.Cancel,AutoSize=true };
            buttons.Controls.Add(refresh); buttons.Controls.Add(suggest); buttons.Controls.Add(save); buttons.Controls.Add(close);
            root.Controls.Add(buttons,0,8);root.SetColumnSpan(buttons,2);
            Controls.Add(root); CancelButton=close;
            ThemeSurface.Style(this);
            // Enumeration runs on Load rather than in the constructor, so a failure appears in the
            // message label of a visible form.
            Load+=delegate { LoadDisplays(); };
        }
        private void LoadDisplays() {
            try {
                displays=enumerateDisplays();
                DisplayMappingDocument saved=null;
                bool invalidSaved=false;
                // The file counts as invalid when it is present but deserializes to null or to the
                // wrong shape, or when reading or parsing throws. A missing file is simply "no
                // saved map".
                try { saved=File.Exists(mappingPath)?new JavaScriptSerializer().Deserialize<DisplayMappingDocument>(File.ReadAllText(mappingPath)):null;invalidSaved=File.Exists(mappingPath)&&(saved==null||saved.SchemaVersion!=1||saved.Roles==null||saved.Roles.Count!=4||DisplayMappingStore.RoleIds.Any(delegate(string role) { return !saved.Roles.ContainsKey(role); })); }
                catch { invalidSaved=true; }
                if(invalidSaved) saved=null;
                // Preserve the user's explicit cycling choice while refreshing
                // displays; new setups still default to enabled.
                if(saved!=null && cyclePanelsBox!=null) cyclePanelsBox.Checked=saved.CyclePanels;
                DisplayMappingDocument suggested=DisplayMappingStore.Suggest(displays);
                for(int i=0;i<choices.Length;i++) {
                    string role=DisplayMappingStore.RoleIds[i];
                    // Preserve an in-progress choice when a user checks the monitor layout.
                    string selectedPath=(choices[i].SelectedItem is DisplayTarget)?((DisplayTarget)choices[i].SelectedItem).Path:null;
                    // Precedence for each role: the combo's current selection, then the saved
                    // path, then the suggestion, which is used only when there is no saved map. A
                    // saved "" selects Not used.
                    string target=selectedPath ?? (saved==null?null:saved.Roles[role]); if(saved==null && selectedPath==null) target=suggested.Roles[role];
                    // Items are rebuilt on every load. The first item is the Not used sentinel
                    // with an empty Path, so an empty target matches it.
                    choices[i].Items.Clear(); choices[i].Items.Add(new DisplayTarget { Path="",Label="Not used" }); foreach(DisplayTarget display in displays) choices[i].Items.Add(display);
                    DisplayTarget current=choices[i].Items.Cast<DisplayTarget>().FirstOrDefault(delegate(DisplayTarget d) { return string.Equals(d.Path,target,StringComparison.OrdinalIgnoreCase); });
                    // A saved or selected path that is no longer connected is kept as a visible
                    // "Disconnected:" entry instead of being dropped. Saving with it selected then
                    // fails in Validate.
                    if(current==null && !string.IsNullOrEmpty(target)) { current=new DisplayTarget { Path=target,Label="Disconnected: "+target }; choices[i].Items.Add(current); }
                    choices[i].SelectedItem=current ?? choices[i].Items[0];
                }
                RefreshPreview();
                message.Text=(invalidSaved?"The saved mapping is invalid. Choose targets and save to replace it. ":(saved==null?"Suggested layout: review before saving. ":""))+displays.Count+" connected displays. Saving takes effect on the next wallpaper change.";
            } catch(Exception exception) {
                // Clearing displays disables Suggest and makes Save ask for a refresh.
                displays=null; message.Text="Could not load displays: "+exception.Message;
            }
        }
        private void SelectMapping(DisplayMappingDocument mapping) {
            // Every suggested path is either "" or a path from displays, and LoadDisplays placed
            // both in every combo, so First finds a match.
            for(int i=0;i<choices.Length;i++) choices[i].SelectedItem=choices[i].Items.Cast<DisplayTarget>().First(delegate(DisplayTarget d) { string key=mapping.Roles[DisplayMappingStore.RoleIds[i]]; return string.Equals(d.Path,key,StringComparison.OrdinalIgnoreCase); });
            if(cyclePanelsBox!=null) cyclePanelsBox.Checked=mapping.CyclePanels;
            RefreshPreview();
        }
        private void RefreshPreview() {
            if(preview==null) return;
            // Selected may include "" for Not used; that matches no displayed rectangle, so it has
            // no visible effect.
            preview.Displays=displays??new List<DisplayTarget>();
            preview.Selected=choices.Where(delegate(ComboBox c) { return c!=null && c.SelectedItem is DisplayTarget; }).Select(delegate(ComboBox c) { return ((DisplayTarget)c.SelectedItem).Path; }).ToArray();
            preview.Invalidate();
        }
        private void SaveMapping() {
            try {
                if(displays==null) throw new InvalidOperationException("Refresh the display list first.");
                // Cycling defaults to true when the checkbox does not exist.
                var document=new DisplayMappingDocument { SchemaVersion=1, Roles=new Dictionary<string,string>(),CyclePanels=(cyclePanelsBox==null || cyclePanelsBox.Checked) };
                // Every combo item is a DisplayTarget and LoadDisplays always selects one, so the
                // cast holds once displays is non-null.
                for(int i=0;i<choices.Length;i++) document.Roles[DisplayMappingStore.RoleIds[i]]=((DisplayTarget)choices[i].SelectedItem).Path;
                // Re-enumerating here rather than reusing displays catches monitors changed since
                // the last refresh.
                DisplayMappingStore.Validate(document,enumerateDisplays().Select(delegate(DisplayTarget d) { return d.Path; }));
                AtomicJsonFile.WriteAllText(mappingPath,new JavaScriptSerializer().Serialize(document));
                message.Text="Mapping saved. The desktop will change at the next rotation or when you apply a set.";
                // The first-run wizard owns Finish/Back navigation; saving here
                // completes the shared wizard flow without adding a second step.
                if(firstRun&&Modal) { DialogResult=DialogResult.OK; Close(); }
            } catch(Exception exception) { MessageBox.Show(this,exception.Message,"Mapping was not saved",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
        }
    }
    internal sealed class DisplayLayoutPreview : Control {
        /// <summary>
        /// Both fields are replaced by DisplayMappingForm.RefreshPreview before each Invalidate.
        /// </summary>
        internal IList<DisplayTarget> Displays=new List<DisplayTarget>(); internal string[] Selected=new string[0];
        internal DisplayLayoutPreview() { DoubleBuffered=true; }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // Zero-size bounds are skipped so that the scale below never divides by zero.
            DisplayTarget[] displays=Displays.Where(delegate(DisplayTarget d) { return d.Bounds.Width>0 && d.Bounds.Height>0; }).ToArray();
            if(displays.Length==0) return;
            int left=displays.Min(delegate(DisplayTarget d) { return d.Bounds.Left; }), top=displays.Min(delegate(DisplayTarget d) { return d.Bounds.Top; }), width=displays.Max(delegate(DisplayTarget d) { return d.Bounds.Right; })-left, height=displays.Max(delegate(DisplayTarget d) { return d.Bounds.Bottom; })-top;
            // Fits the union of all bounds with 12 px side margins and 10 px top and bottom
            // margins. For example, two 1920x1080 displays side by side give 3840x1080; in a
            // 600x150 client the scale is min(576/3840=0.15, 130/1080≈0.12) ≈ 0.12.
            float scale=Math.Min((ClientSize.Width-24f)/width,(ClientSize.Height-20f)/height); if(scale<=0f) return;
            foreach(DisplayTarget display in displays) {
                // Centres the layout horizontally, offsets it 10 px from the top, and shrinks each
                // box by 4 px to leave a gap, never below 1 px.
                Rectangle r=new Rectangle((int)(((ClientSize.Width-width*scale)/2f)+((display.Bounds.Left-left)*scale)),(int)(10f+((display.Bounds.Top-top)*scale)),Math.Max(1,(int)(display.Bounds.Width*scale)-4),Math.Max(1,(int)(display.Bounds.Height*scale)-4));
                bool used=Selected.Contains(display.Path,StringComparer.OrdinalIgnoreCase);
                using(SolidBrush brush=new SolidBrush(used?Color.FromArgb(83,18,26):Color.FromArgb(35,35,40))) e.Graphics.FillRectangle(brush,r);
                using(Pen pen=new Pen(used?Color.Crimson:Color.Gray)) e.Graphics.DrawRectangle(pen,r);
                // Numbering uses the index in the full Displays list, not the filtered array, so
                // labels keep their positions even when zero-size entries are skipped.
                TextRenderer.DrawText(e.Graphics,"Display "+(Displays.IndexOf(display)+1)+(used?"\nAssigned":"\nUnchanged"),Font,r,Color.WhiteSmoke,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.WordBreak);
            }
        }
    }
}
