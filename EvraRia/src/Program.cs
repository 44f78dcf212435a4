using System;
using System.Windows.Forms;

namespace EvraRia
{
    /// <summary>
    /// Puts the till on the computer. Two ways of using it:
    ///
    ///     Graphical (double-click the file, or ship EvraRia.exe):
    ///         a small window asks where the Evdatro system lives, then installs.
    ///
    ///     Unattended (for managed PCs, scripts, and the technician):
    ///         EvraRia.exe /silent /url=http://192.168.1.10/evdatro-pms/pms/
    ///         optional: /dir=C:\Evdatro  /port=8181  /kiosk  /nodesktop  /nostartup
    /// </summary>
    internal static class Setup
    {
        public const string AppName = "Evdatro POS Client";
        public const string Version = "1.1.0";
        public const string RegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvdatroPOSClient";

        [STAThread]
        static int Main(string[] rawArgs)
        {
            // Visual styles and text rendering have to be set before any window is created, so
            // this runs ahead of the silent/graphical split.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Options come from the command line in both modes; the form only pre-fills its fields
            // from them and writes the user's choices back before installing.
            Options options = Options.Parse(rawArgs);
            if (options.Silent)
            {
                // No window at all - for scripts, and for GPO/Intune silent installs.
                try
                {
                    // Progress lines go to the console here; the exit code (0 done, 1 failed) is
                    // what a deployment script checks.
                    Installer.Run(options, delegate(string s) { Console.WriteLine(s); });
                    return 0;
                }
                catch (Exception e)
                {
                    Console.WriteLine("FAILED: " + e.Message);
                    return 1;
                }
            }

            // The window path always returns 0, even if the install failed inside the form.
            Application.Run(new SetupForm(options));
            return 0;
        }

        /// <summary>
        /// Per-user folder, so the default install needs no administrator rights.
        /// </summary>
        public static string DefaultInstallDir
        {
            get
            {
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    AppName);
            }
        }
    }
}
