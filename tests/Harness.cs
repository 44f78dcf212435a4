using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using Xunit;

// The installer and the uninstaller close every running EvdatroPos, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A user's machine for one test: its own HOME (Mono's registry, ~/.local/share, ~/Desktop),
    /// the programs run under Mono with MONO_IOMAP=all on the test's X display, and xdotool for
    /// the keys a user would press.
    /// </summary>
    class Machine : IDisposable
    {
        public readonly string Home = Path.Combine(Path.GetTempPath(), "evdatro-test-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> started = new List<Process>();

        public Machine()
        {
            Directory.CreateDirectory(Home);
        }

        public string LocalData
        {
            get { return Path.Combine(Home, ".local/share"); }
        }

        public static string InstallerExe
        {
            get { return typeof(EvraRia.Options).Assembly.Location; }
        }

        /// <summary>The client's install layout, unpacked from the installer's payload.</summary>
        public string Layout(string config)
        {
            string dir = Path.Combine(Home, "client");
            using (ZipArchive zip = new ZipArchive(typeof(EvraRia.Options).Assembly.GetManifestResourceStream("payload")))
                zip.ExtractToDirectory(dir);
            if (config != null) File.WriteAllText(Path.Combine(dir, "config.json"), config);
            return dir;
        }

        /// <summary>A browser where FindBrowser looks for a per-user Chrome, writing down its arguments.</summary>
        public string FakeBrowser()
        {
            string dir = Path.Combine(LocalData, "Google/Chrome/Application");
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "chrome.exe");
            File.WriteAllText(exe, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.args\"\n");
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            return exe + ".args";
        }

        public Process Start(string exe, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.WorkingDirectory = Home;
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = LocalData;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process p = Process.Start(psi);
            started.Add(p);
            return p;
        }

        /// <summary>Runs to the end; returns the exit code, with standard output in output.</summary>
        public int Run(string exe, string args, out string output)
        {
            Process p = Start(exe, args);
            output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(120000), "still running: " + exe + " " + args);
            return p.ExitCode;
        }

        /// <summary>Waits for a window with this title (a regex) and presses the keys in it.</summary>
        public static void Keys(string title, string keys)
        {
            Process p = Process.Start("sh", "-c \"W=$(xdotool search --sync --maxdepth 1 --name '" + title +
                "' | head -1); sleep 1; xdotool key --window $W " + keys + "\"");
            Assert.True(p.WaitForExit(60000), "no window " + title);
        }

        public static string PrinterList(int port)
        {
            try
            {
                using (WebClient web = new WebClient())
                    return web.DownloadString("http://127.0.0.1:" + port + "/api/printers.php?action=list");
            }
            catch (WebException)
            {
                return null;
            }
        }

        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 60; i++)
            {
                if (condition()) return true;
                Thread.Sleep(500);
            }
            return false;
        }

        public void Dispose()
        {
            foreach (Process p in started)
                try { if (!p.HasExited) p.Kill(); } catch { }
            // A killed client leaves its PHP server behind, and a client started by the installer
            // is not in started: every program run from this machine's folder goes.
            Process.Start("pkill", "-9 -f \"" + Home + "/\"").WaitForExit();
            try { Directory.Delete(Home, true); } catch { }
        }
    }
}
