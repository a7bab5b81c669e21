/*
 * Keeps the application alive from the notification area. A one-second timer polls for library
 * requests, starts automatic wallpaper changes once nextChange passes, and refreshes the library
 * window's playback display. Every change goes through ChangeWallpaper, whether automatic or
 * manual from the menu or library. It writes rotation-request.json, runs the rotation engine
 * script in Windows PowerShell on a pool thread, and records the outcome in tray-health.json back
 * on the UI thread. The running token source is the single in-flight marker: it is set before the
 * task starts, cleared in its continuation, and read as Busy everywhere else.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace CrimsonObsidian {
    /// <summary>
    /// The tray: icon and menu, the one Wallpaper Library window, and every wallpaper change, each
    /// run through the rotation engine script with a rotation-request.json written first.
    /// </summary>
    internal sealed class TrayApplicationContext : ApplicationContext {
        /// <summary>
        /// Full path to Windows PowerShell in the system folder, so the run does not depend on
        /// PATH.
        /// </summary>
        internal static readonly string PowerShellPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe");
        /// <summary>
        /// 5 × 60 × 1000 = 300000 ms: an engine run still going after five minutes is killed and
        /// reported as not finishing in time.
        /// </summary>
        private const int EngineTimeoutMilliseconds=5*60*1000;
        /// <summary>
        /// All state files live in stateRoot under local application data. setsRoot is the
        /// installed wallpaper-set folder that the catalog is loaded from.
        /// </summary>
        private readonly string stateRoot, setsRoot, settingsPath, statePath, healthPath, requestPath, exclusionsPath, enginePath;
        internal readonly NotifyIcon trayIcon;
        private readonly ToolStripMenuItem pauseItem, excludeItem;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread.
        /// </summary>
        private readonly System.Windows.Forms.Timer clock=new System.Windows.Forms.Timer { Interval=1000 };
        private readonly EventWaitHandle libraryRequest;
        private WallpaperLibraryForm library;
        private IList<WallpaperSetDefinition> catalog;
        private RotationSettings settings;
        private readonly TrayHealthRecord health;
        /// <summary>
        /// Wall-clock time of the next automatic change. Settings reload, resume and successful
        /// manual changes reset it to a full interval, and failed automatic changes set it to a
        /// retry delay.
        /// </summary>
        internal DateTime nextChange;
        internal bool paused;
        /// <summary>
        /// Set while the session is locked or disconnected. It is consulted only when
        /// settings.PauseWhenSessionUnavailable is on.
        /// </summary>
        private bool sessionUnavailable;
        /// <summary>
        /// Count of consecutive automatic failures, fed to RotationHealth.RetryMinutes; any
        /// automatic success resets it to zero.
        /// </summary>
        private int failures;
        /// <summary>
        /// Non-null exactly while an engine run is out. Exit cancels it to kill the process.
        /// </summary>
        private CancellationTokenSource running;
        /// <summary>An engine run is under way.</summary>
        internal bool Busy { get { return running!=null; } }

        internal TrayApplicationContext(bool showLibrary,EventWaitHandle libraryRequest) {
            this.libraryRequest=libraryRequest;
            string localData=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            stateRoot=Path.Combine(localData,"Crimson Obsidian");
            setsRoot=Path.Combine(localData,"Microsoft","Windows","Themes","Crimson Obsidian","wallpaper-sets");
            settingsPath=Path.Combine(stateRoot,"rotation-settings.json"); statePath=Path.Combine(stateRoot,"rotation-state.json");
            healthPath=Path.Combine(stateRoot,"tray-health.json"); requestPath=Path.Combine(stateRoot,"rotation-request.json");
            exclusionsPath=Path.Combine(stateRoot,"wallpaper-exclusions.txt"); enginePath=Path.Combine(stateRoot,"rotation","Rotate-CrimsonObsidianWallpapers.ps1");
            // Health and then settings load first, because the menu, the countdown and the first
            // Tick all read them.
            health=LoadHealth(healthPath);
            ReloadSettings();

            var menu=new ContextMenuStrip();
            menu.Items.Add("Open Wallpaper Library",null,delegate { ShowLibrary(); });
            menu.Items.Add("Next wallpaper",null,delegate { Manual(null,false,null); });
            pauseItem=new ToolStripMenuItem("Pause rotation",null,delegate { TogglePause(); });
            excludeItem=new ToolStripMenuItem("Exclude current image");
            menu.Items.Add(pauseItem); menu.Items.Add(excludeItem); menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit",null,delegate { Exit(); });
            // The assignments are read again each time the menu opens, so the list follows the
            // engine's latest change.
            menu.Opening+=delegate { RefreshExcludeItems(); };
            // Filled once now, so the Exclude item's enabled state is right before the first open.
            // It needs the catalog that ReloadSettings just loaded.
            RefreshExcludeItems();
            trayIcon=new NotifyIcon { Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath),Text="Crimson Obsidian",ContextMenuStrip=menu,Visible=true };
            trayIcon.DoubleClick+=delegate { ShowLibrary(); };
            // SystemEvents is static and keeps this handler referenced until Exit unsubscribes it.
            SystemEvents.SessionSwitch+=OnSessionSwitch;
            clock.Tick+=delegate { Tick(); };
            clock.Start();
            if(showLibrary) ShowLibrary();
        }

        private void Tick() {
            // The auto-reset event wakes once per second launch with --library.
            if(libraryRequest!=null && libraryRequest.WaitOne(0)) ShowLibrary();
            // An automatic change starts only when rotation is not paused, no run is out, and the
            // countdown has passed.
            if(!paused && !Busy && DateTime.Now>=nextChange) {
                ChangeWallpaper("Automatic",null,false,delegate(WallpaperActionResult result) {
                    // Any success ends the failure streak.
                    if(result.Succeeded) failures=0;
                    else if(health.LastOutcome=="Failure") {
                        failures++;
                        if(settings.ShowAutomaticFailureNotifications) trayIcon.ShowBalloonTip(8000,"Crimson Obsidian",result.Message,ToolTipIcon.Warning);
                    }
                    // A failed or waiting change is retried sooner, backing off per failure in a row.
                    nextChange=DateTime.Now.AddMinutes(result.Succeeded?settings.IntervalMinutes:RotationHealth.RetryMinutes(failures));
                });
            }
            // Runs every second so the library's countdown text keeps advancing.
            SynchronizeLibrary();
        }

        /// <summary>
        /// completed may be null, as from the tray's Next wallpaper item. ChangeWallpaper itself
        /// always receives the non-null wrapper below.
        /// </summary>
        private void Manual(string set,bool previous,Action<WallpaperActionResult> completed) {
            ChangeWallpaper("Manual",set,previous,delegate(WallpaperActionResult result) {
                // A manual change restarts the countdown to the next automatic one.
                if(result.Succeeded) nextChange=DateTime.Now.AddMinutes(settings.IntervalMinutes);
                if(completed!=null) completed(result);
            });
        }

        private void ChangeWallpaper(string trigger,string set,bool previous,Action<WallpaperActionResult> completed) {
            // A running theme operation is reported ahead of an unavailable session. The session
            // reason counts only when the setting asks to pause for it.
            string waiting=ThemeOperation.IsRunning(stateRoot)?"A theme operation is running. The wallpaper will change when it finishes.":(settings.PauseWhenSessionUnavailable && sessionUnavailable?"The configured desktop is not currently available.":null);
            // Both waiting reasons are saved to health so the library can show them. An
            // already-running change returns a failure without touching health.
            if(Busy || waiting!=null) {
                if(waiting!=null) { RotationHealth.Waiting(health,waiting); SaveHealth(); }
                completed(new WallpaperActionResult(false,waiting??"A wallpaper change is already running."));
                return;
            }
            // Trigger, set and previous flag reach the engine only through this request. The
            // request id is kept in health to tie the outcome to this run.
            RotationRequest request=RotationRequest.Create(trigger,set,previous);
            health.LastTrigger=trigger; health.LastRequestId=request.RequestId;
            // The engine receives only the request file path; -NoProfile keeps profile scripts out
            // of the run.
            string arguments="-NoProfile -ExecutionPolicy Bypass -File \""+enginePath+"\" -RequestPath \""+requestPath+"\"";
            CancellationTokenSource cancellation=new CancellationTokenSource();
            // Busy becomes true before the task starts, so a Tick or click arriving now is turned
            // away. The library immediately shows that the wallpaper is changing.
            running=cancellation; SynchronizeLibrary();
            Task.Factory.StartNew(delegate {
                // The request is written on the pool thread just before the engine starts, so the
                // engine reads this run's request. A write failure faults the task and is reported
                // as the engine not running.
                AtomicJsonFile.WriteAllText(requestPath,request.ToJson());
                return RunPowerShell(arguments,EngineTimeoutMilliseconds,cancellation.Token);
            }).ContinueWith(delegate(Task<ProcessRunResult> task) {
                // The busy marker is cleared first, so the completed callback may start another
                // change at once.
                running=null; cancellation.Dispose();
                WallpaperActionResult result=task.IsFaulted?new WallpaperActionResult(false,"The wallpaper engine could not run: "+task.Exception.GetBaseException().Message):ToActionResult(task.Result);
                if(result.Succeeded) RotationHealth.Success(health); else RotationHealth.Failure(health,result.Message);
                SaveHealth();
                // The catalog is reloaded after each run, so friendly names follow the installed
                // sets on disk.
                catalog=LoadCatalog();
                // completed runs before the final sync, so a countdown reset inside the callback
                // shows at once.
                completed(result);
                SynchronizeLibrary();
            },TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Exit 0 is success and the last output line is its message. Any other exit, a time-out
        /// or a cancel is a failure carrying the output and error text.
        /// </summary>
        private static WallpaperActionResult ToActionResult(ProcessRunResult run) {
            // Cancel is checked before timeout, so a cancel wins when both flags are set.
            if(run.Cancelled) return new WallpaperActionResult(false,"The wallpaper change was cancelled.");
            if(run.TimedOut) return new WallpaperActionResult(false,"The wallpaper engine did not finish in time.");
            string[] lines=run.Output.Split(new[] { '\r','\n' },StringSplitOptions.RemoveEmptyEntries);
            // On success the message is the last non-blank output line; output lines "Applying"
            // then "Done" give "Done". With no output at all, a fixed text is used.
            if(run.ExitCode==0) return new WallpaperActionResult(true,lines.Length==0?"Wallpaper change completed.":lines[lines.Length-1].Trim());
            // A failure shows the output and error text joined, or the exit code when both are
            // empty.
            string text=(run.Output+Environment.NewLine+run.Error).Trim();
            return new WallpaperActionResult(false,text.Length>0?text:"The wallpaper engine failed with exit code "+run.ExitCode+".");
        }

        /// <summary>
        /// Runs Windows PowerShell with both streams drained concurrently. A time-out or a cancel
        /// stops the process; the outcome is returned rather than thrown.
        /// </summary>
        internal static ProcessRunResult RunPowerShell(string arguments,int timeoutMilliseconds,CancellationToken token) {
            // No shell and no window; both streams are redirected so their text can be returned.
            var info=new ProcessStartInfo(PowerShellPath,arguments) { UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true };
            var result=new ProcessRunResult();
            using(Process process=Process.Start(info)) {
                // Both streams start reading before any wait, so a child that fills one pipe
                // cannot block while this thread waits for it to exit.
                Task<string> output=process.StandardOutput.ReadToEndAsync(), error=process.StandardError.ReadToEndAsync();
                // Cancellation kills the process from the token's callback. Kill errors, such as
                // the process having already exited, are swallowed.
                using(token.Register(delegate { result.Cancelled=true; try { process.Kill(); } catch { } })) {
                    // Timeout.Infinite, as ThemeManagerForm passes, waits without limit. Any other
                    // value that elapses marks TimedOut and kills the process.
                    if(!process.WaitForExit(timeoutMilliseconds)) { result.TimedOut=true; try { process.Kill(); } catch { } }
                    // The plain wait after a kill makes sure the process has exited before
                    // ExitCode is read.
                    process.WaitForExit();
                }
                // Results reach the caller already trimmed. A Process.Start failure is not caught
                // here and surfaces as a faulted task that the callers check.
                result.ExitCode=process.ExitCode; result.Output=output.Result.Trim(); result.Error=error.Result.Trim();
            }
            return result;
        }

        /// <summary>
        /// Keeps at most one library window: an existing one is restored from minimized and brought
        /// forward instead of a second being opened.
        /// </summary>
        private void ShowLibrary() {
            if(library!=null && !library.IsDisposed) {
                if(library.WindowState==FormWindowState.Minimized) library.WindowState=FormWindowState.Normal;
                library.Activate(); return;
            }
            // The library callbacks map onto tray actions: apply a set, go back one, reload
            // settings, next wallpaper, and toggle pause.
            WallpaperLibraryForm opened=new WallpaperLibraryForm(
                delegate(string setId,Action<WallpaperActionResult> completed) { Manual(setId,false,completed); },
                delegate(Action<WallpaperActionResult> completed) { Manual(null,true,completed); },
                ReloadSettings, delegate { Manual(null,false,null); }, TogglePause);
            library=opened;
            // The reference check keeps a stale window's close from clearing the field after a
            // newer window has replaced it.
            opened.FormClosed+=delegate { if(ReferenceEquals(library,opened)) library=null; opened.Dispose(); };
            opened.Show();
            SynchronizeLibrary();
        }

        private void ReloadSettings() {
            catalog=LoadCatalog();
            settings=RotationSettingsStore.Load(settingsPath,catalog);
            // Every reload restarts the countdown at a full interval from now.
            nextChange=DateTime.Now.AddMinutes(settings.IntervalMinutes);
        }

        private void TogglePause() {
            paused=!paused;
            pauseItem.Text=paused?"Resume rotation":"Pause rotation";
            // Resuming restarts a full interval. Pausing leaves nextChange as it was, and Tick
            // skips changes while paused.
            if(!paused) nextChange=DateTime.Now.AddMinutes(settings.IntervalMinutes);
            SynchronizeLibrary();
        }

        private void SynchronizeLibrary() {
            if(library==null || library.IsDisposed) return;
            WallpaperHistoryEntry state=ReadState();
            // An overdue countdown shows 0:00 rather than a negative time.
            TimeSpan remaining=nextChange-DateTime.Now; if(remaining<TimeSpan.Zero) remaining=TimeSpan.Zero;
            // The countdown uses whole minutes and two-digit seconds: 75.5 minutes left shows
            // "Next change in 75:30". Paused and busy replace it with fixed text. A missing state
            // or empty current set shows the no-chapter text.
            library.SynchronizePlayback(new LibraryPlaybackState {
                Current=state==null || string.IsNullOrEmpty(state.CurrentSet)?"no chapter applied yet":WallpaperCatalogStore.FriendlyName(catalog,state.CurrentSet),
                Status=health.LastOutcome=="Success"?"Last change succeeded":(health.LastOutcome=="Failure"?"Last change failed: "+health.LastError:(health.LastOutcome=="Waiting"?"Waiting: "+health.LastWaitingReason:"No wallpaper change yet")),
                Countdown=paused?"Paused":(Busy?"Changing wallpaper...":"Next change in "+(int)remaining.TotalMinutes+":"+remaining.Seconds.ToString("00")),
                Paused=paused, Busy=Busy });
        }

        private void RefreshExcludeItems() {
            // Rebuilt from rotation-state.json on each call, so the entries match the latest
            // assignments.
            excludeItem.DropDownItems.Clear();
            WallpaperHistoryEntry state=ReadState();
            if(state!=null && state.Assignments!=null) foreach(KeyValuePair<string,WallpaperHistoryAssignment> pair in state.Assignments) {
                // Role ids match case-insensitively, and an id not among
                // DisplayMappingStore.RoleIds is shown raw.
                int role=Array.FindIndex(DisplayMappingStore.RoleIds,delegate(string id) { return string.Equals(id,pair.Key,StringComparison.OrdinalIgnoreCase); });
                // info is declared inside the loop, so each menu item's click captures its own
                // assignment.
                AssignmentInfo info=new AssignmentInfo { HardwareId=pair.Key,Role=role<0?pair.Key:DisplayMappingStore.RoleNames[role],Key=pair.Value.Key,Set=pair.Value.Set,SetTitle=WallpaperCatalogStore.FriendlyName(catalog,pair.Value.Set),Filename=pair.Value.Filename };
                excludeItem.DropDownItems.Add(info.Role+" · "+info.SetTitle,null,delegate {
                    // Adds one "hardware id|image key" entry through a set, so excluding the same
                    // image twice stores it once. A write failure shows a balloon instead of
                    // throwing out of the menu click.
                    try { PreferenceFile.Update(exclusionsPath,delegate(HashSet<string> values) { values.Add(info.HardwareId+"|"+info.Key); }); }
                    catch(Exception ex) { trayIcon.ShowBalloonTip(8000,"Image was not excluded",ex.Message,ToolTipIcon.Warning); }
                });
            }
            // With no state or no assignments, the item is disabled rather than showing an empty
            // submenu.
            excludeItem.Enabled=excludeItem.DropDownItems.Count>0;
        }

        private WallpaperHistoryEntry ReadState() {
            // A missing, unreadable or malformed state file reads as null, which callers treat as
            // no chapter applied.
            try { return File.Exists(statePath)?new JavaScriptSerializer().Deserialize<WallpaperHistoryEntry>(File.ReadAllText(statePath)):null; }
            catch { return null; }
        }

        private IList<WallpaperSetDefinition> LoadCatalog() {
            // A catalog load failure yields an empty list instead of an exception.
            try { return WallpaperCatalogStore.Load(setsRoot); }
            catch { return new List<WallpaperSetDefinition>(); }
        }

        private static TrayHealthRecord LoadHealth(string path) {
            TrayHealthRecord record=null;
            // A missing or unreadable health file starts a fresh record. Migration runs on loaded
            // and fresh records alike.
            try { if(File.Exists(path)) record=new JavaScriptSerializer().Deserialize<TrayHealthRecord>(File.ReadAllText(path)); } catch { }
            record=record??new TrayHealthRecord();
            RotationHealth.MigrateLegacyWaiting(record);
            return record;
        }

        private void SaveHealth() {
            // Write failures are ignored; health stays in memory and the next save tries again.
            try { AtomicJsonFile.WriteAllText(healthPath,new JavaScriptSerializer().Serialize(health)); } catch { }
        }

        private void OnSessionSwitch(object sender,SessionSwitchEventArgs e) {
            // Lock and disconnect mark the session unavailable, and unlock and connect clear it;
            // any other reason leaves the flag alone.
            if(e.Reason==SessionSwitchReason.SessionLock || e.Reason==SessionSwitchReason.ConsoleDisconnect || e.Reason==SessionSwitchReason.RemoteDisconnect) sessionUnavailable=true;
            else if(e.Reason==SessionSwitchReason.SessionUnlock || e.Reason==SessionSwitchReason.ConsoleConnect || e.Reason==SessionSwitchReason.RemoteConnect) sessionUnavailable=false;
        }

        private void Exit() {
            // Cancelling kills a running engine through the token registration in RunPowerShell.
            if(running!=null) running.Cancel();
            // Stopping the timer early keeps Tick from starting a new change during shutdown.
            clock.Stop();
            SystemEvents.SessionSwitch-=OnSessionSwitch;
            if(library!=null && !library.IsDisposed) library.Close();
            // Hiding the icon before Dispose removes it from the notification area at once.
            trayIcon.Visible=false;
            trayIcon.Dispose();
            ExitThread();
        }
    }
}
