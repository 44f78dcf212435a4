using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvdatroPos
{
    /// <summary>
    /// EvdatroPos uninstall [/silent]: undoes what the installer (EvraRia) put on
    /// this computer. The Add/Remove Programs entry runs it.
    /// </summary>
    static class Uninstaller
    {
        /// <summary>The installer's Add/Remove key (EvraRia's Setup.RegistryKey).</summary>
        const string RegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvdatroPOSClient";

        public static int Run(string[] args)
        {
            bool silent = false;
            for (int i = 1; i < args.Length; i++)
            {
                string arg = args[i].TrimStart('-', '/').ToLowerInvariant();
                if (arg == "silent" || arg == "quiet") silent = true;
            }

            if (!silent && MessageBox.Show("Remove " + Program.AppName + " from this computer?",
                    Program.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 0;

            try
            {
                StopOtherCopies();

                DeleteFile(Environment.SpecialFolder.DesktopDirectory, Program.ShortName + ".lnk");
                DeleteFile(Environment.SpecialFolder.Startup, Program.ShortName + ".lnk");
                string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                // An empty path (no such folder here) would mean the current folder.
                if (programs != "" && Directory.Exists(Path.Combine(programs, "Evdatro")))
                    Directory.Delete(Path.Combine(programs, "Evdatro"), true);

                Registry.CurrentUser.DeleteSubKeyTree(RegistryKey, false);
                Directory.Delete(KioskWindow.ProfileDir, true);
                RemoveInstallFolder(AppConfig.Dir);
            }
            catch (Exception ex)
            {
                if (!silent)
                    MessageBox.Show(Program.AppName + " could not be removed completely:\n\n" + ex.Message,
                        Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            if (!silent)
                MessageBox.Show(Program.AppName + " has been removed from this computer.",
                    Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        /// <summary>Closes other running copies so that their files can go, as setup does.</summary>
        static void StopOtherCopies()
        {
            int self = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcessesByName("EvdatroPos"))
            {
                if (p.Id == self) continue;
                try { p.Kill(); p.WaitForExit(5000); }
                catch { }
            }
        }

        static void DeleteFile(Environment.SpecialFolder folder, string name)
        {
            string dir = Environment.GetFolderPath(folder);
            if (dir != "" && File.Exists(Path.Combine(dir, name))) File.Delete(Path.Combine(dir, name));
        }

        /// <summary>
        /// A running EvdatroPos.exe and its folder can't be deleted by the program
        /// itself on Windows, so a detached cmd.exe does it a moment after this exits.
        /// Where cmd.exe can't start, the folder is deleted directly.
        /// </summary>
        static void RemoveInstallFolder(string dir)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe",
                    "/c ping -n 3 localhost > nul & rmdir /s /q \"" + dir + "\"");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WorkingDirectory = Path.GetTempPath();
                Process.Start(psi);
                return;
            }
            catch { }
            Directory.Delete(dir, true);
        }
    }
}
