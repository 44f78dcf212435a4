/*
 * Installs the till program on this computer from a zip resource built into the installer, and
 * reports each step as a line of text through the caller's callback. Run sets the order. It stops
 * running copies, saves the printer settings file, extracts the zip and puts the saved file back.
 * It then writes config.json, replaces the shortcuts, adds an uninstall entry and runs the
 * installed program's self-test. Errors from the missing-address check, extraction and config
 * writing reach the caller as exceptions. The legacy-shortcut, registry and self-test steps catch
 * their own errors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace EvraRia
{
    internal static class Installer
    {
        /// <summary>Called with a progress line for the window or the console.</summary>
        public delegate void Report(string message);

        /// <summary>
        /// Shortcuts.Create adds ".lnk" to this name, and the same name is used in the desktop,
        /// Startup and Start-menu folders.
        /// </summary>
        public const string ShortcutName = "Evdatro Client";

        /// <summary>Shortcuts made by older versions of the installer.</summary>
        private static void RemoveLegacyShortcuts()
        {
            // The desktop, the per-user Startup folder and a Start-menu subfolder are searched for
            // a shortcut under a different file name from ShortcutName.
            string[] folders =
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Evdatro")
            };
            foreach (string folder in folders)
            {
                // Each folder gets its own try, so a failure in one folder does not stop the
                // search in the others.
                try
                {
                    string old = Path.Combine(folder, "Evdatro POS.lnk");
                    if (File.Exists(old)) File.Delete(old);
                }
                catch { /* nothing there, or not ours to remove */ }
            }
        }

        /// <summary>
        /// Runs on the caller's thread and calls say once per step. The form runs it on a worker
        /// thread, and silent mode runs it on the main thread.
        /// </summary>
        public static void Run(Options options, Report say)
        {
            // Checked before anything is stopped or written, so a missing address leaves the
            // machine untouched.
            if (string.IsNullOrEmpty(options.ServerUrl))
                throw new Exception("No server address was given.");

            say("Closing any running copy...");
            // The program is stopped before extraction so that the files being overwritten are not
            // in use.
            StopRunningApp();

            // A shop machine that has been set up before already has its printer
            // choices - do not wipe them on an update.
            say("Keeping existing printer settings...");
            string printersFile = Path.Combine(options.InstallDir,
                @"print-new\data\printers.json");
            // This is null when no printers.json exists yet, as on a first install. It must be
            // read before Extract, which overwrites the file with the copy in the payload.
            string keepPrinters = File.Exists(printersFile) ? File.ReadAllText(printersFile) : null;

            say("Copying files to " + options.InstallDir + " ...");
            Extract(options.InstallDir);

            // An existing but empty file counts as nothing to keep, so the payload's copy stays in
            // place.
            if (!string.IsNullOrEmpty(keepPrinters))
            {
                File.WriteAllText(printersFile, keepPrinters);
                say("Kept the printers already set up on this computer.");
            }

            say("Writing settings...");
            WriteConfig(options);
            // Runs before the new shortcuts are made, and the old name differs from ShortcutName,
            // so the new shortcuts are never deleted here.
            RemoveLegacyShortcuts();

            if (options.DesktopIcon)
            {
                Shortcuts.Create(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    ShortcutName, options.InstallDir);
                say("Put 'Evdatro Client' on the desktop.");
            }
            if (options.StartWithWindows)
            {
                Shortcuts.Create(
                    Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                    ShortcutName, options.InstallDir);
                say("Set it to start with Windows.");
            }

            // Start-menu entry as well, so it can be found if the icon is gone.
            string startMenu = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Evdatro");
            // The Start-menu shortcut is always made, whatever DesktopIcon and StartWithWindows
            // say.
            Directory.CreateDirectory(startMenu);
            Shortcuts.Create(startMenu, ShortcutName, options.InstallDir);

            // Runs after extraction so that EstimatedSize counts the newly copied files.
            RegisterForAddRemovePrograms(options.InstallDir);

            say("Checking that printing works here...");
            // SelfTest returns a message instead of throwing, so a failed check never turns a
            // finished install into a failure.
            string check = SelfTest(options.InstallDir);
            say(check);
        }

        /// <summary>Unpacks the program files into the install folder.</summary>
        private static void Extract(string installDir)
        {
            // The root folder is created even if the payload has no entries.
            Directory.CreateDirectory(installDir);

            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload"))
            {
                if (payload == null)
                    throw new Exception("This installer is damaged - it carries no files. Get a fresh copy.");

                using (ZipArchive zip = new ZipArchive(payload, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Zip entry names use '/' separators. They are turned into Windows
                        // separators before being joined to the install folder.
                        string target = Path.Combine(installDir, entry.FullName.Replace('/', '\\'));
                        // An entry with an empty Name is a folder entry whose full name ends in
                        // '/', such as "print-new/data/". It is created even if it holds no files.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        // A file entry can come before its own folder entry, or with none at all,
                        // so its parent folder is made first.
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Overwrite is true so that a reinstall replaces the existing files.
                        entry.ExtractToFile(target, true);
                    }
                }
            }
        }

        private static void WriteConfig(Options options)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{" + Environment.NewLine);
            // Backslashes are escaped before quotes. If quotes went first, the backslash added
            // before each quote would then be doubled. For example, a"b becomes a\"b.
            sb.Append("    \"server_url\": \"" + options.ServerUrl.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"," + Environment.NewLine);
            // The invariant culture keeps the port as plain digits, such as 8181, in any regional
            // format.
            sb.Append("    \"print_port\": " + options.Port.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + Environment.NewLine);
            sb.Append("    \"kiosk\": " + (options.Kiosk ? "true" : "false") + "," + Environment.NewLine);
            sb.Append("    \"browser\": \"auto\"," + Environment.NewLine);
            sb.Append("    \"open_window_on_start\": true," + Environment.NewLine);
            sb.Append("    \"show_tray_icon\": true" + Environment.NewLine);
            sb.Append("}" + Environment.NewLine);
            // The whole file is replaced, so any keys it held beyond these six are dropped.
            File.WriteAllText(Path.Combine(options.InstallDir, "config.json"), sb.ToString());
        }

        private static void StopRunningApp()
        {
            foreach (Process p in Process.GetProcessesByName("EvdatroPos"))
            {
                // Waits up to five seconds for each process. Errors, such as a process that has
                // already exited or cannot be ended, are ignored.
                try { p.Kill(); p.WaitForExit(5000); }
                catch { }
            }
            // This half-second pause runs every time, even when no process was found.
            System.Threading.Thread.Sleep(500);
        }

        /// <summary>Shows up under "Installed apps" so a shop helper can remove it.</summary>
        private static void RegisterForAddRemovePrograms(string installDir)
        {
            try
            {
                // Written under the current user's hive, so no administrator rights are needed.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Setup.RegistryKey))
                {
                    string exe = Path.Combine(installDir, "EvdatroPos.exe");
                    key.SetValue("DisplayName", Setup.AppName);
                    key.SetValue("DisplayVersion", Setup.Version);
                    key.SetValue("Publisher", "Evdatro Software");
                    key.SetValue("DisplayIcon", Path.Combine(installDir, "evdatro.ico"));
                    key.SetValue("InstallLocation", installDir);
                    key.SetValue("UninstallString", "\"" + exe + "\" /uninstall");
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // The size is in kilobytes. A total of 0 is written if the folder cannot be
                    // read.
                    key.SetValue("EstimatedSize", DirectorySizeKb(installDir), RegistryValueKind.DWord);
                }
            }
            catch { /* cosmetic only - the uninstall option is nice to have */ }
        }

        private static int DirectorySizeKb(string dir)
        {
            try
            {
                long total = 0;
                foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    total += new FileInfo(file).Length;
                // Integer division rounds down, so 1,500 bytes gives 1.
                return (int)(total / 1024);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Runs the program's own self-test so the person installing sees immediately
        /// whether printing works on this machine - with no XAMPP involved.
        /// </summary>
        private static string SelfTest(string installDir)
        {
            string exe = Path.Combine(installDir, "EvdatroPos.exe");
            // A fixed name in the temp folder, overwritten by every install.
            string report = Path.Combine(Path.GetTempPath(), "evraria-test.txt");

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, "/test");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;

                using (Process p = Process.Start(psi))
                {
                    // Output is read to the end while waiting, so a full output pipe cannot stall
                    // the child, and a child that keeps it open cannot stall the installer.
                    System.Threading.Tasks.Task<string> reading = p.StandardOutput.ReadToEndAsync();
                    // The wait is capped at 60 seconds; output still open then counts as none.
                    p.WaitForExit(60000);
                    // After the exit wait, reading gets one more second. An unfinished read gives
                    // an empty string, which fails the check below.
                    string output = reading.Wait(1000) ? reading.Result : "";
                    File.WriteAllText(report, output);

                    // A case-insensitive substring match on the program's own report line. Any
                    // other output counts as not working.
                    if (output.IndexOf("status        : OK", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "Printing works on this computer - no XAMPP needed.";

                    return "Installed, but the print service did not start. Run "
                         + "EvdatroPos.exe /test in " + installDir + " to see why.";
                }
            }
            catch (Exception e)
            {
                // For example, a missing executable makes Process.Start throw, and its message is
                // shown here.
                return "Installed, but the check could not run: " + e.Message;
            }
        }
    }
}
