/*
 * Shared fixture and UI helpers for the tests. Sandbox swaps in a temporary data home, makes the
 * built out folder the working directory and installs a WinForms synchronization context; Install
 * adds a ready runtime on top. Ui walks control trees, pumps the message loop while polling a
 * condition, and answers modal windows from a timer. Parallel tests are turned off for the whole
 * assembly because each Sandbox changes process-wide state: an environment variable, the current
 * directory and the set of open forms.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrimsonObsidian.Tests
{
    /// <summary>
    /// A fresh LocalApplicationData (XDG_DATA_HOME) per test, the built package folder out/ as the
    /// working folder (the programs' PowerShell path is relative to it), and a WinForms context.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// Root is the temporary data home; State is the program's folder inside it; Sets is where
        /// installed wallpaper sets live; Package is the built out folder.
        /// </summary>
        internal readonly string Root, State, Sets, Package;

        internal Sandbox()
        {
            Root = Path.Combine(Path.GetTempPath(), "crimson-test-" + Guid.NewGuid().ToString("N"));
            State = Path.Combine(Root, "Crimson Obsidian");
            Sets = Path.Combine(Root, "Microsoft", "Windows", "Themes", "Crimson Obsidian", "wallpaper-sets");
            Directory.CreateDirectory(State);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(directory, "out", "bin", "CrimsonObsidianTray.exe"))) directory = Path.GetDirectoryName(directory);
            Package = Path.Combine(directory, "out");
            Environment.CurrentDirectory = Package;
            // Work posted through SynchronizationContext.Current then runs on this thread whenever
            // PumpUntil calls DoEvents.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        /// <summary>The installed runtime: the sample sets and the rotation engine, in Story mode.</summary>
        internal Sandbox Install()
        {
            // Story mode with a 30-minute interval; the tray tests' 29-to-30-minute checks depend
            // on this value.
            File.WriteAllText(StatePath("rotation-settings.json"), "{\"SchemaVersion\":1,\"Mode\":\"Story\",\"IntervalMinutes\":30,\"PauseWhenSessionUnavailable\":true}");
            CopyDirectory(Path.Combine(Package, "wallpaper-sets"), Sets);
            Directory.CreateDirectory(Path.Combine(State, "rotation"));
            // File.Copy without overwrite throws if the script is already there, so Install can
            // run only once per Sandbox.
            File.Copy(Path.Combine(Package, "scripts", "Rotate-CrimsonObsidianWallpapers.ps1"), Path.Combine(State, "rotation", "Rotate-CrimsonObsidianWallpapers.ps1"));
            return this;
        }

        /// <summary>Records this test process as a running theme operation.</summary>
        internal void StartThemeOperation()
        {
            Process self = Process.GetCurrentProcess();
            // The ID and the round-trip start time both describe this live test process, so the
            // record keeps counting as running until the file is deleted or the sandbox goes.
            File.WriteAllText(StatePath("theme-operation.json"), "{\"ProcessId\":" + self.Id + ",\"StartedAt\":\"" + self.StartTime.ToString("o", CultureInfo.InvariantCulture) + "\"}");
        }

        internal string StatePath(string name) { return Path.Combine(State, name); }

        /// <summary>
        /// A missing file reads as empty text, so Contains checks against it fail and
        /// DoesNotContain checks pass.
        /// </summary>
        internal string ReadState(string name) { string path = StatePath(name); return File.Exists(path) ? File.ReadAllText(path) : ""; }

        internal static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            // Overwrites files that already exist, then recurses into each subfolder, creating
            // target folders as needed.
            foreach (string file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            foreach (string child in Directory.GetDirectories(source)) CopyDirectory(child, Path.Combine(target, Path.GetFileName(child)));
        }

        public void Dispose()
        {
            // Disposes from a copied array because disposing a form removes it from
            // Application.OpenForms. Failures deleting Root are swallowed so cleanup cannot fail a
            // test.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose();
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    internal static class Ui
    {
        /// <summary>
        /// done is checked before any pumping, so a condition that is already true returns at once.
        /// Otherwise the loop runs pending messages every 20 ms and throws TimeoutException once
        /// the given seconds have passed.
        /// </summary>
        internal static void PumpUntil(Func<bool> done, int seconds = 90)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.Now > end) throw new TimeoutException("The condition was not met in time.");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Keeps the message loop running for the given time, letting late UI work finish.
        /// </summary>
        internal static void Pump(int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            PumpUntil(delegate { return DateTime.Now > end; });
        }

        /// <summary>
        /// Depth-first and pre-order: each child is tested before its own descendants, and those
        /// before later siblings; the first match wins, and null means none. root itself is never
        /// tested.
        /// </summary>
        internal static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                T typed = child as T;
                if (typed != null && match(typed)) return typed;
                T found = Find(child, match);
                if (found != null) return found;
            }
            return null;
        }

        internal static T Find<T>(Control root, string text) where T : Control
        {
            return Find<T>(root, delegate(T control) { return control.Text.Replace("&&", "\u0001").Replace("&", "").Replace("\u0001", "&") == text; });
        }

        internal static T OpenForm<T>() where T : Form
        {
            // The most recently opened form of type T, or null.
            return Application.OpenForms.OfType<T>().LastOrDefault();
        }

        /// <summary>
        /// Clicks a button on the first modal window that comes up whose title contains
        /// titlePart, as a user answering it would.
        /// </summary>
        internal static System.Windows.Forms.Timer Answer(string titlePart, string button)
        {
            // A WinForms timer ticks on the UI thread, including inside a modal dialog's message
            // loop, so it can click while ShowDialog blocks the caller. A tick that finds no
            // matching window waits 200 ms for the next one. The first hit stops the timer, so
            // only one click is made. Disposing the timer also stops it if no window ever
            // appeared.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                Button target = Application.OpenForms.Cast<Form>()
                    .Where(delegate(Form form) { return form.Visible && form.Text.Contains(titlePart); })
                    .Select(delegate(Form form) { return Find<Button>(form, button); })
                    .FirstOrDefault(delegate(Button found) { return found != null; });
                if (target == null) return;
                timer.Stop();
                target.PerformClick();
            };
            timer.Start();
            return timer;
        }
    }
}
