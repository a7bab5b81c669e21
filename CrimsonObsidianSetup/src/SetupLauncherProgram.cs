/*
 * Starts the tray application in setup mode and passes on the caller's arguments. It looks for the
 * executable under bin beside this program. If it is missing and a build script exists under
 * scripts, it runs PowerShell to build a copy into a uniquely named temp file, then checks again.
 * A missing executable or any exception shows an error box and returns 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CrimsonObsidian
{
    internal static class SetupLauncherProgram
    {
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // The directory found here is both the tray process's working directory and the
                // script's ProjectRoot.
                var root = Path.GetDirectoryName(Application.ExecutablePath) ?? Environment.CurrentDirectory;
                var launcher = Path.Combine(root, "bin", "CrimsonObsidianTray.exe");
                if (!File.Exists(launcher))
                {
                    var buildScript = Path.Combine(root, "scripts", "Build-CrimsonObsidianTray.ps1");
                    if (File.Exists(buildScript))
                    {
                        // A fresh GUID keeps repeated or concurrent runs from writing to the same
                        // temp file.
                        var builtLauncher = Path.Combine(Path.GetTempPath(), "CrimsonObsidian-SetupHost-" + Guid.NewGuid().ToString("N") + ".exe");
                        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
                            "-NoProfile -ExecutionPolicy Bypass -File \"" + buildScript + "\" -ProjectRoot \"" + root + "\" -OutputPath \"" + builtLauncher + "\"");
                        start.UseShellExecute = false;
                        start.CreateNoWindow = true;
                        // Waiting is needed so the check below sees the build's output; the
                        // script's exit code is ignored, and only the file's presence counts.
                        using (var build = Process.Start(start))
                            build.WaitForExit();
                        if (File.Exists(builtLauncher))
                            launcher = builtLauncher;
                    }
                }

                if (!File.Exists(launcher))
                {
                    MessageBox.Show("CrimsonObsidianTray.exe was not found under bin\\CrimsonObsidianTray.exe.\nPlease extract the complete Crimson Obsidian release archive before launching Setup.", "Crimson Obsidian Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }

                // The first argument is always "--setup"; each caller argument is quoted, with the
                // backslashes before a quote or the end doubled, so it reaches the tray application
                // whole.
                var arguments = "--setup";
                if (args != null && args.Length > 0)
                    arguments += " " + string.Join(" ", Array.ConvertAll(args, delegate(string argument) { return "\"" + Regex.Replace(Regex.Replace(argument, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\""; }));
                var info = new ProcessStartInfo(launcher, arguments);
                info.WorkingDirectory = root;
                info.UseShellExecute = false;
                // Returns without waiting, so the tray process's exit code never reaches the
                // caller.
                Process.Start(info);
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not start Crimson Obsidian Setup:\n" + ex.Message, "Crimson Obsidian Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
