/*
 * Holds the install settings with their defaults and fills them in from command-line switches.
 * Leading '-' and '/' characters are stripped, and each argument is split at its first '='. The
 * key is matched without regard to case. Unknown keys are ignored, and a later argument overrides
 * an earlier one.
 */
using System;

namespace EvraRia
{
    /// <summary>What the person who runs setup decided, graphically or on the command line.</summary>
    internal class Options
    {
        public bool Silent = false;
        public string ServerUrl = "";
        public string InstallDir = Setup.DefaultInstallDir;
        public int Port = 8181;
        public bool DesktopIcon = true;
        public bool StartWithWindows = true;
        public bool Kiosk = false;
        public bool LaunchWhenDone = true;

        public static Options Parse(string[] args)
        {
            Options o = new Options();

            foreach (string raw in args)
            {
                // Any mix of leading characters is removed, so "--url", "/url" and "-/url" all
                // give "url".
                string arg = raw.TrimStart('-', '/');
                string key = arg;
                string value = "";
                int eq = arg.IndexOf('=');
                // Requiring eq > 0 means an argument that starts with '=' is kept whole as the
                // key.
                if (eq > 0)
                {
                    key = arg.Substring(0, eq);
                    // Quotes left around the value by a script are removed, e.g. /dir="C:\Evdatro"
                    // gives C:\Evdatro.
                    value = arg.Substring(eq + 1).Trim('"');
                }

                switch (key.ToLowerInvariant())
                {
                    case "silent":
                    case "quiet":
                        o.Silent = true;
                        o.LaunchWhenDone = false;
                        break;
                    case "url":
                        // "/url" with no value sets the address to empty, which Installer.Run then
                        // rejects.
                        o.ServerUrl = value;
                        break;
                    case "dir":
                        // An empty value keeps the current install folder.
                        if (value != "") o.InstallDir = value;
                        break;
                    case "port":
                        int p;
                        // A value that is not a number, or is outside 1 to 65535, keeps the
                        // previous port, such as the default 8181.
                        if (int.TryParse(value, out p) && p > 0 && p < 65536) o.Port = p;
                        break;
                    case "kiosk":
                        o.Kiosk = true;
                        break;
                    case "nodesktop":
                        o.DesktopIcon = false;
                        break;
                    case "nostartup":
                        o.StartWithWindows = false;
                        break;
                    case "noshortcuts":
                        o.DesktopIcon = false;
                        o.StartWithWindows = false;
                        break;
                }
            }
            return o;
        }
    }
}
