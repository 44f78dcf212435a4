/*
 * Starts a Windows till client. Main reads a mode word, lets only one instance run through a named
 * global mutex, loads flat settings from a JSON file beside the executable, and passes them to
 * TrayApp. PrintService runs a bundled PHP built-in web server as a child process, polls its
 * printer-list endpoint until it answers, and copies the server's output into a log file.
 * KioskWindow finds an installed Edge or Chrome, switches off password saving in a private
 * profile, and opens the till address as an app window. TaskbarIcon then watches on a background
 * thread for that window and copies its AppUserModelID onto a Start-menu shortcut. SettingsPrompt
 * is a dialog built in code that edits the server address, the kiosk flag and the print port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace EvdatroPos
{
    /// <summary>
    /// Entry point.
    ///
    /// Command lines:
    ///   EvdatroPos            normal start - open the till
    ///   EvdatroPos printonly  start the print service only, no window
    ///   EvdatroPos settings   open the till setup/settings dialog
    ///   EvdatroPos test       run the self-test and exit
    ///   EvdatroPos uninstall  run the uninstaller
    /// </summary>
    static class Program
    {
        public const string AppName = "Evdatro POS Client";
        public const string ShortName = "Evdatro Client";
        /// <summary>
        /// Name of the event that a second instance sets to bring the running one forward. Main
        /// only opens an existing event by this name, and falls back to a message box when none
        /// exists.
        /// </summary>
        public const string ActivateSignal = "EvdatroPosClientActivate";

        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Leading dashes and slashes are stripped and the word is lowercased, so "--Test",
            // "/test" and "TEST" all select the self-test. Only args[0] is looked at, and no
            // arguments gives the empty mode, which is the normal till start.
            string mode = args.Length > 0 ? args[0].TrimStart('-', '/').ToLowerInvariant() : "";

            // Test and uninstall return before the mutex is taken, so they still run while a till
            // instance is open.
            if (mode == "test") return SelfTest.Run();
            if (mode == "uninstall") return Uninstaller.Run(args);

            bool first;
            // The mutex is requested already owned, and first comes back false when another
            // process holds it; the Global prefix makes that hold across user sessions. The using
            // block keeps the mutex for the whole of Application.Run, so the single-instance guard
            // lasts as long as the tray app.
            using (Mutex guard = new Mutex(true, @"Global\EvdatroPosClient", out first))
            {
                if (!first)
                {
                    // Already running - just bring it forward if it is listening.
                    try
                    {
                        // OpenExisting throws when no event with that name exists yet, and the
                        // catch then shows the message instead. In both cases the second instance
                        // exits with 0.
                        EventWaitHandle.OpenExisting(ActivateSignal).Set();
                    }
                    catch
                    {
                        MessageBox.Show(ShortName + " is already running.", ShortName,
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return 0;
                }

                // Load returns defaults when config.json is absent, so a first run reaches the
                // server-address check below.
                AppConfig config = AppConfig.Load();

                bool printOnly = mode == "printonly";

                // Settings mode shows the dialog and saves, then carries on into a normal start
                // with the edited config, because printOnly is false for this mode.
                if (mode == "settings")
                {
                    // Show returns false both on Cancel and when the address is left blank, so an
                    // empty address is never written to the file here.
                    if (!SettingsPrompt.Show(config)) return 0; // cancelled
                    config.Save();
                }
                else if (!printOnly && string.IsNullOrEmpty(config.ServerUrl))
                {
                    // A normal start has nothing to open without an address. Print-only mode skips
                    // this check because it needs no server.
                    DialogResult ans = MessageBox.Show(
                        "No server address is set, so there is no till to open.\n\n" +
                        "Set \"server_url\" in:\n" + AppConfig.FilePath + "\n\n" +
                        "Open that file now?",
                        ShortName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (ans == DialogResult.Yes)
                    {
                        // The path is quoted so a folder with spaces reaches Notepad as one
                        // argument. A failed launch is ignored because the process exits with 1
                        // either way.
                        try { Process.Start(new ProcessStartInfo("notepad.exe", "\"" + AppConfig.FilePath + "\"")); }
                        catch { }
                    }
                    return 1;
                }

                try
                {
                    // Exceptions thrown while building or running TrayApp land here and become a
                    // message box and exit code 1.
                    Application.Run(new TrayApp(config, printOnly));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(AppName + " could not start:\n\n" + ex.Message,
                        AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
            }
            return 0;
        }
    }

    // ------------------------------------------------------------------ config

    /// <summary>
    /// config.json - human-editable, sits next to the executable. Kept to flat
    /// scalar values so it parses with a few regexes and no JSON library dependency.
    /// </summary>
    class AppConfig
    {
        /// <summary>
        /// Empty means unset. Main then refuses a normal start, and SettingsPrompt refuses to
        /// return success.
        /// </summary>
        public string ServerUrl = "";               // e.g. http://192.168.1.10/evdatro-pms/pms/
        /// <summary>
        /// SettingsPrompt only accepts a value from 1 to 65535. Load accepts any run of digits that
        /// fits in an int.
        /// </summary>
        public int PrintPort = 8181;
        public bool Kiosk = false;                  // full screen - hides the taskbar
        /// <summary>
        /// KioskWindow lowercases this value, and only "chrome" changes the search order. "edge",
        /// "auto" and any other value all look for Edge first.
        /// </summary>
        public string Browser = "auto";             // auto | edge | chrome
        public bool OpenWindowOnStart = true;
        public bool ShowTrayIcon = true;

        public static string Dir
        {
            // Folder of the running executable. The config, the php and print-new folders, the
            // service log, the taskbar-id cache and the icon are all resolved against it.
            get { return Path.GetDirectoryName(Application.ExecutablePath); }
        }

        public static string FilePath
        {
            get { return Path.Combine(Dir, "config.json"); }
        }

        /// <summary>
        /// Each key is read on its own, so a missing or malformed key keeps its default while the
        /// others still load. If the file exists but cannot be read, ReadAllText throws out of
        /// Load.
        /// </summary>
        public static AppConfig Load()
        {
            AppConfig c = new AppConfig();
            if (!File.Exists(FilePath)) return c;
            string json = File.ReadAllText(FilePath);
            c.ServerUrl = ReadString(json, "server_url", c.ServerUrl);
            c.PrintPort = ReadInt(json, "print_port", c.PrintPort);
            c.Kiosk = ReadBool(json, "kiosk", c.Kiosk);
            c.Browser = ReadString(json, "browser", c.Browser);
            c.OpenWindowOnStart = ReadBool(json, "open_window_on_start", c.OpenWindowOnStart);
            c.ShowTrayIcon = ReadBool(json, "show_tray_icon", c.ShowTrayIcon);
            return c;
        }

        /// <summary>
        /// Rewrites the whole file with all six keys in a fixed order, dropping any other text the
        /// file held. The last key has no trailing comma, so the output stays valid JSON. The port
        /// is formatted with the invariant culture, so it is written as plain digits.
        /// </summary>
        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("    \"server_url\": \"" + Escape(ServerUrl) + "\",");
            sb.AppendLine("    \"print_port\": " + PrintPort.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",");
            sb.AppendLine("    \"kiosk\": " + (Kiosk ? "true" : "false") + ",");
            sb.AppendLine("    \"browser\": \"" + Escape(Browser) + "\",");
            sb.AppendLine("    \"open_window_on_start\": " + (OpenWindowOnStart ? "true" : "false") + ",");
            sb.AppendLine("    \"show_tray_icon\": " + (ShowTrayIcon ? "true" : "false"));
            sb.AppendLine("}");
            File.WriteAllText(FilePath, sb.ToString());
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped. In the other order, the backslash
        /// added in front of each quote would be doubled as well. Example: C:\a"b becomes C:\\a\"b.
        /// </summary>
        static string Escape(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Takes the first "key": "value" pair whose value contains no double quote, and halves
        /// doubled backslashes to undo Escape. Example: "C:\\dir" in the file reads back as C:\dir.
        /// No match returns the fallback.
        /// </summary>
        static string ReadString(string json, string key, string fallback)
        {
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value.Replace("\\\\", "\\") : fallback;
        }

        /// <summary>
        /// Only an unquoted run of digits matches, so "-5" or "8181" in quotes keeps the fallback.
        /// A digit run too large for int fails TryParse and also keeps it. Example: 99999999999
        /// leaves PrintPort at 8181.
        /// </summary>
        static int ReadInt(string json, string key, int fallback)
        {
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(\\d+)");
            int v;
            return (m.Success && int.TryParse(m.Groups[1].Value, out v)) ? v : fallback;
        }

        /// <summary>
        /// The match is case-insensitive, so True and FALSE both work. A quoted "true" does not
        /// match and keeps the fallback.
        /// </summary>
        static bool ReadBool(string json, string key, bool fallback)
        {
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(true|false)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.ToLowerInvariant() == "true" : fallback;
        }
    }

    // ------------------------------------------------------- print service

    /// <summary>
    /// Owns the bundled PHP process that serves the printer web API on
    /// http://127.0.0.1:&lt;port&gt;/api/.
    /// </summary>
    class PrintService
    {
        readonly int port;
        /// <summary>
        /// Set only when Start launches a new server, and cleared by Stop. It stays null when Start
        /// finds a server already answering.
        /// </summary>
        Process process;
        /// <summary>
        /// Written from the output and error callbacks, which run on other threads, and replaced by
        /// OpenLog and CloseLog. Every access holds logLock.
        /// </summary>
        StreamWriter log;
        readonly object logLock = new object();

        public PrintService(int port)
        {
            this.port = port;
        }

        public string BaseUrl
        {
            get { return "http://127.0.0.1:" + port; }
        }

        public string HealthUrl
        {
            // The probe that IsUp requests. Start uses it to detect both an existing server and a
            // new one.
            get { return BaseUrl + "/api/printers.php?action=list"; }
        }

        public static string PhpExe
        {
            get { return Path.Combine(AppConfig.Dir, "php\\php.exe"); }
        }

        public static string PrintNewDir
        {
            get { return Path.Combine(AppConfig.Dir, "print-new"); }
        }

        public string LogPath
        {
            get { return Path.Combine(AppConfig.Dir, "print-service.log"); }
        }

        /// <summary>True when the service is answering with a printer list or a
        /// success/error envelope.</summary>
        public bool IsUp(int timeoutMs)
        {
            // Any failure counts as down: refused connection, timeout, or an error status, for
            // which GetResponse throws. A body counts as up only if it contains the quoted word
            // printers or success. The same timeout bounds both the connection and the reading of
            // the body.
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(HealthUrl);
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.Method = "GET";
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                {
                    string body = sr.ReadToEnd();
                    return body.IndexOf("\"printers\"", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           body.IndexOf("\"success\"", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Start the PHP built-in server on the print service's folder.</summary>
        public void Start()
        {
            // A server left running by an earlier session is reused rather than colliding with it
            // on the port. In that case process stays null, and Stop has nothing to kill.
            if (IsUp(1500)) return; // already running (e.g. from a previous session)

            if (!File.Exists(PhpExe))
                throw new Exception("The bundled PHP runtime is missing:\n" + PhpExe +
                    "\n\nRe-run the installer, or copy the php folder next to the program.");

            if (!Directory.Exists(PrintNewDir))
                throw new Exception("The print-new folder is missing:\n" + PrintNewDir +
                    "\n\nRe-run the installer.");

            string extDir = Path.Combine(AppConfig.Dir, "php\\ext");
            // The optional extension loader is added to the command line only when its DLL is
            // present in the bundled ext folder.
            string loader = Path.Combine(extDir, "ioncube_loader_win_8.3.dll");

            StringBuilder args = new StringBuilder();
            // -n ignores any php.ini, so only the -d settings below apply. extension_dir points at
            // the bundled ext folder so that gd and mbstring load from there.
            args.Append("-n");
            if (File.Exists(loader))
                args.Append(" -d zend_extension=\"" + loader + "\"");
            args.Append(" -d extension_dir=\"" + extDir + "\"");
            args.Append(" -d extension=gd -d extension=mbstring");
            args.Append(" -d display_errors=0 -d post_max_size=16M");
            // -S binds the built-in server to the loopback interface on the configured port, and
            // -t makes print-new the document root.
            args.Append(" -S 127.0.0.1:" + port);
            args.Append(" -t \"" + PrintNewDir + "\"");

            ProcessStartInfo psi = new ProcessStartInfo(PhpExe, args.ToString());
            psi.WorkingDirectory = PrintNewDir;
            // Redirecting output requires UseShellExecute to be false. CreateNoWindow keeps the
            // console window hidden.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;

            process = Process.Start(psi);

            // The redirected pipes must be read continuously, or the child can block once a pipe
            // buffer fills. Each line arrives on a pool thread, which is why WriteLog takes the
            // lock. The log is opened before reading begins, so the first lines reach the file.
            OpenLog();
            process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { WriteLog(e.Data); };
            process.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { WriteLog(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Wait briefly for it to bind the port before declaring success.
            for (int i = 0; i < 30; i++)
            {
                if (process.HasExited)
                    throw new Exception("The print service stopped immediately after starting.\n\n" +
                        "See " + LogPath + " for the reason.");
                if (IsUp(1000)) return;
                Thread.Sleep(500);
            }
            throw new Exception("The print service did not answer on port " + port + ".\n\n" +
                "Another program may be using that port - change \"print_port\" in\n" +
                AppConfig.FilePath + " and restart.");
        }

        /// <summary>
        /// Works when nothing was started or the server already exited, and a failed Kill is
        /// swallowed. A second call finds process null and the log closed, so it does nothing more.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (process != null && !process.HasExited)
                    process.Kill();
            }
            catch { }
            process = null;
            CloseLog();
        }

        /// <summary>
        /// Closes any earlier writer first. FileMode.Create then truncates the file, so each Start
        /// gets a fresh log. FileShare.ReadWrite lets the file be opened elsewhere while the server
        /// writes. If opening fails, log is null and WriteLog drops lines without error.
        /// </summary>
        void OpenLog()
        {
            CloseLog();
            try
            {
                FileStream fs = new FileStream(LogPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                lock (logLock)
                {
                    log = new StreamWriter(fs);
                    // AutoFlush puts each line on disk at once, so the reason for an early exit is
                    // already in the file when Start's error points the user to it.
                    log.AutoFlush = true;
                }
            }
            catch { log = null; }
        }

        void WriteLog(string line)
        {
            // A null Data value marks the end of a stream and is ignored.
            if (line == null) return;
            lock (logLock)
            {
                if (log == null) return;
                try { log.WriteLine(line); } catch { }
            }
        }

        void CloseLog()
        {
            // Disposing under the lock keeps a late callback from writing to a closed writer.
            lock (logLock)
            {
                if (log == null) return;
                try { log.Dispose(); } catch { }
                log = null;
            }
        }
    }

    // ------------------------------------------------------------- browser window

    /// <summary>
    /// Opens the till as a chromeless app window using the installed Edge/Chrome.
    /// </summary>
    static class KioskWindow
    {
        public static string ProfileDir
        {
            // Per-user folder under local application data, kept apart from the user's own browser
            // profile. It is created on first access, so callers can rely on it existing.
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Evdatro POS Client\\browser");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>Locate Edge or Chrome. preference: auto | edge | chrome.</summary>
        public static string FindBrowser(string preference)
        {
            // Edge is checked in both program-files folders. Chrome is checked in both, then in
            // the per-user install location. Only these fixed paths are tried.
            List<string> edge = new List<string>();
            edge.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "Microsoft\\Edge\\Application\\msedge.exe"));
            edge.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Microsoft\\Edge\\Application\\msedge.exe"));

            List<string> chrome = new List<string>();
            chrome.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Google\\Chrome\\Application\\chrome.exe"));
            chrome.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "Google\\Chrome\\Application\\chrome.exe"));
            chrome.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Google\\Chrome\\Application\\chrome.exe"));

            List<string> ordered = new List<string>();
            // "chrome" puts the Chrome paths first, and every other preference puts Edge first.
            // The first path that exists wins, so a preference of "chrome" on a machine with only
            // Edge still returns msedge.exe. Null means neither browser was found.
            if (preference == "chrome")
            {
                ordered.AddRange(chrome);
                ordered.AddRange(edge);
            }
            else
            {
                ordered.AddRange(edge);
                ordered.AddRange(chrome);
            }

            foreach (string candidate in ordered)
            {
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Launch a chromeless window with a private browser profile, with password
        /// saving switched off in that profile beforehand.
        /// </summary>
        public static void Open(AppConfig config, string url)
        {
            // A null Browser setting is treated as auto.
            string preference = (config.Browser ?? "auto").ToLowerInvariant();
            string exe = FindBrowser(preference);
            if (exe == null)
                throw new Exception("Neither Microsoft Edge nor Google Chrome was found on this computer.");

            // Runs before launch so the browser reads the edited Preferences when it starts. Its
            // failures are swallowed, and the window opens regardless.
            ForbidPasswordSaving();

            // --user-data-dir moves the till onto its own profile.
            // --disable-features and --disable-save-password-bubble stop the
            // "save this password?" prompt.
            string extra =
                " --user-data-dir=\"" + ProfileDir + "\"" +
                " --no-first-run --no-default-browser-check" +
                " --disable-features=TranslateUI,PasswordManagerOnboarding,PasswordManagerRedesign" +
                " --disable-save-password-bubble";
            // --app opens the address in a window without tabs or address bar. The address is
            // quoted so it stays one argument.
            string args = "--app=\"" + url + "\"" + extra;
            if (config.Kiosk)
                args += " --start-fullscreen";

            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false;
            // The browser process is not kept or awaited. Open returns right after launching it.
            Process.Start(psi);

            // Give the taskbar button our own identity (see TaskbarIcon).
            TaskbarIcon.ClaimTillWindow(url);
        }

        /// <summary>
        /// Remove any saved login stores from the profile, then disable credential
        /// storage in its preferences.
        /// </summary>
        static void ForbidPasswordSaving()
        {
            // Each login store is deleted in its own try, so one locked file does not stop the
            // others. The outer catch means no failure here stops the launch.
            try
            {
                string defaultDir = Path.Combine(ProfileDir, "Default");
                Directory.CreateDirectory(defaultDir);

                string[] sqlite = new string[] {
                    "Login Data", "Login Data-journal",
                    "Login Data For Account", "Login Data For Account-journal"
                };
                foreach (string name in sqlite)
                {
                    try
                    {
                        string path = Path.Combine(defaultDir, name);
                        if (File.Exists(path)) File.Delete(path);
                    }
                    catch { }
                }
                WritePreference(Path.Combine(defaultDir, "Preferences"));
            }
            catch { }
        }

        /// <summary>
        /// Writes the password-manager keys as false into the profile's Preferences
        /// file before the browser reads it.
        /// </summary>
        static void WritePreference(string preferencesPath)
        {
            // A new profile gets a minimal file holding the three keys. An existing file has each
            // key forced to false, with the rest of its content kept.
            if (!File.Exists(preferencesPath))
            {
                File.WriteAllText(preferencesPath,
                    "{\"credentials_enable_service\":false,\"credentials_enable_autosignin\":false," +
                    "\"profile\":{\"password_manager_enabled\":false}}");
                return;
            }

            string json = File.ReadAllText(preferencesPath);
            json = ForceFalse(json, "credentials_enable_service");
            json = ForceFalse(json, "credentials_enable_autosignin");
            json = ForceFalse(json, "password_manager_enabled");
            File.WriteAllText(preferencesPath, json);
        }

        /// <summary>
        /// When the key exists with a literal true or false, every occurrence anywhere in the
        /// document is rewritten in compact form, nested ones included. When it is absent, it is
        /// inserted as a top-level member right after the first brace. Example: {"a":1} becomes
        /// {"credentials_enable_service":false,"a":1}. Text with no brace is returned unchanged.
        /// </summary>
        static string ForceFalse(string json, string key)
        {
            string pattern = "\"" + key + "\"\\s*:\\s*(true|false)";
            if (Regex.IsMatch(json, pattern))
                return Regex.Replace(json, pattern, "\"" + key + "\":false");

            // Not present: insert it at the top of the document.
            int open = json.IndexOf('{');
            if (open < 0) return json;
            return json.Insert(open + 1, "\"" + key + "\":false,");
        }
    }

    // --------------------------------------------------------- taskbar icon

    /// <summary>
    /// Finds the till's browser window, reads the AppUserModelID the browser gave
    /// it, and writes that same id onto a Start-menu shortcut of this program so
    /// the taskbar shows our icon for the till.
    ///
    /// The id is cached in taskbar-id.txt: the shortcut is only re-stamped when
    /// the id changes or the shortcut is missing.
    /// </summary>
    static class TaskbarIcon
    {
        const int GPS_READWRITE = 2;
        const int PID_APPUSERMODEL_ID = 5;
        const ushort VT_LPWSTR = 31;

        /// <summary>
        /// This format id and PID_APPUSERMODEL_ID together make the property key that is read from
        /// the browser window and written to the shortcut.
        /// </summary>
        static readonly Guid PKEY_AppUserModel_ID_FMTID = new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3");
        static readonly Guid IID_IPropertyStore = new Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99");

        /// <summary>
        /// The callback returns true to continue the enumeration and false to stop it.
        /// </summary>
        delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr param);

        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumWindowsProc callback, IntPtr param);

        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr hwnd);

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

        [DllImport("shell32.dll")]
        static extern int SHGetPropertyStoreForWindow(IntPtr hwnd, ref Guid iid, out IPropertyStore store);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHGetPropertyStoreFromParsingName(string path, IntPtr bind, int flags, ref Guid iid, out IPropertyStore store);

        [DllImport("ole32.dll")]
        static extern int PropVariantClear(ref PROPVARIANT pv);

        /// <summary>
        /// Methods are called by slot position, so their order here must match the native
        /// interface. PreserveSig returns each HRESULT instead of throwing, and callers test it
        /// against zero.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99")]
        interface IPropertyStore
        {
            [PreserveSig]
            int GetCount(out uint count);
            [PreserveSig]
            int GetAt(uint index, out PROPERTYKEY key);
            [PreserveSig]
            int GetValue(ref PROPERTYKEY key, out PROPVARIANT value);
            [PreserveSig]
            int SetValue(ref PROPERTYKEY key, ref PROPVARIANT value);
            [PreserveSig]
            int Commit();
        }

        /// <summary>
        /// Same layout as the native key, a GUID followed by a 32-bit id, because it is passed by
        /// reference to native code.
        /// </summary>
        struct PROPERTYKEY
        {
            public Guid fmtid;
            public uint pid;
        }

        /// <summary>
        /// vt is the type tag and three reserved words follow. p holds the string pointer when vt
        /// is VT_LPWSTR. The two pointer-sized fields make the struct as large as the native one in
        /// both 32- and 64-bit processes.
        /// </summary>
        struct PROPVARIANT
        {
            public ushort vt;
            public ushort r1;
            public ushort r2;
            public ushort r3;
            public IntPtr p;
            public IntPtr p2;
        }

        static string CachePath
        {
            get { return Path.Combine(AppConfig.Dir, "taskbar-id.txt"); }
        }

        /// <summary>
        /// A shortcut in a subfolder of the current user's Start menu Programs folder.
        /// </summary>
        static string ShortcutPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                    "Evdatro\\" + Program.ShortName + ".lnk");
            }
        }

        /// <summary>Watch for the till window on a background thread (up to about
        /// 15 seconds) and stamp the shortcut once its id is known.</summary>
        public static void ClaimTillWindow(string url)
        {
            // Example: an address with host "server" searches for a window id containing "server".
            // A malformed address or one without a host does nothing.
            string host;
            try
            {
                host = new Uri(url).Host;
            }
            catch
            {
                return;
            }
            if (string.IsNullOrEmpty(host)) return;

            // Polls every 500 ms, 30 times, for about 15 seconds in all. The first matching window
            // ends the loop whether or not stamping succeeds. The cache is written only on
            // success, so a failed stamp is tried again on the next Open. The thread is a
            // background thread, so it does not keep the program alive.
            Thread t = new Thread(delegate()
            {
                try
                {
                    for (int i = 0; i < 30; i++)
                    {
                        Thread.Sleep(500);
                        string id = FindTillWindowId(host);
                        if (id == null) continue;

                        string cached = File.Exists(CachePath)
                            ? File.ReadAllText(CachePath).Trim() : "";
                        // The same id is already cached and the shortcut exists, so the shortcut
                        // is not rewritten.
                        if (cached == id && File.Exists(ShortcutPath)) return; // settled - nothing to redo

                        if (StampShortcut(id))
                            File.WriteAllText(CachePath, id);
                        return;
                    }
                }
                catch { }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// The id of the first visible Edge/Chrome window whose AppUserModelID
        /// contains the till's host.
        /// </summary>
        static string FindTillWindowId(string host)
        {
            // EnumWindows visits top-level windows only. A window is skipped if it is hidden, if
            // its process cannot be opened, or if that process is not msedge or chrome. The first
            // window whose id contains the host, ignoring case, stops the enumeration.
            string found = null;
            EnumWindows(delegate(IntPtr hwnd, IntPtr param)
            {
                if (!IsWindowVisible(hwnd)) return true;

                uint pid;
                GetWindowThreadProcessId(hwnd, out pid);

                try
                {
                    using (Process p = Process.GetProcessById((int)pid))
                    {
                        string name = p.ProcessName.ToLowerInvariant();
                        if (name != "msedge" && name != "chrome") return true;
                    }
                }
                catch { return true; }

                string id = ReadWindowId(hwnd);
                if (!string.IsNullOrEmpty(id) &&
                    id.IndexOf(host, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    found = id;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>
        /// Returns null on any nonzero HRESULT, a missing value or a non-string type. The string is
        /// copied out before PropVariantClear frees the window's memory, and the store is released
        /// in finally on every path.
        /// </summary>
        static string ReadWindowId(IntPtr hwnd)
        {
            IPropertyStore store = null;
            try
            {
                Guid iid = IID_IPropertyStore;
                if (SHGetPropertyStoreForWindow(hwnd, ref iid, out store) != 0 || store == null)
                    return null;

                PROPERTYKEY key;
                key.fmtid = PKEY_AppUserModel_ID_FMTID;
                key.pid = PID_APPUSERMODEL_ID;

                PROPVARIANT pv;
                if (store.GetValue(ref key, out pv) != 0) return null;
                if (pv.vt != VT_LPWSTR || pv.p == IntPtr.Zero) return null;
                string value = Marshal.PtrToStringUni(pv.p);
                PropVariantClear(ref pv);
                return value;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (store != null) Marshal.ReleaseComObject(store);
            }
        }

        /// <summary>Create the shortcut if needed, then write the id into its
        /// property store. Returns false when that fails.</summary>
        static bool StampShortcut(string id)
        {
            try
            {
                if (!File.Exists(ShortcutPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ShortcutPath));
                    CreateShortcut(ShortcutPath);
                }

                IPropertyStore store;
                Guid iid = IID_IPropertyStore;
                if (SHGetPropertyStoreFromParsingName(ShortcutPath, IntPtr.Zero,
                        GPS_READWRITE, ref iid, out store) != 0 || store == null)
                    return false;

                try
                {
                    PROPERTYKEY key;
                    key.fmtid = PKEY_AppUserModel_ID_FMTID;
                    key.pid = PID_APPUSERMODEL_ID;

                    PROPVARIANT pv = new PROPVARIANT();
                    pv.vt = VT_LPWSTR;
                    // This memory comes from the COM allocator, which PropVariantClear frees for a
                    // VT_LPWSTR value, so the string is freed once SetValue has taken its copy.
                    pv.p = Marshal.StringToCoTaskMemUni(id);

                    int hr = store.SetValue(ref key, ref pv);
                    // SetValue alone does not reach the file. Commit writes the id into the .lnk,
                    // and true is returned only when both calls return zero.
                    if (hr == 0) hr = store.Commit();
                    PropVariantClear(ref pv);
                    return hr == 0;
                }
                finally
                {
                    Marshal.ReleaseComObject(store);
                }
            }
            catch
            {
                return false;
            }
        }

        static void CreateShortcut(string path)
        {
            // WScript.Shell is bound late through reflection, so the build needs no COM reference.
            // When the ProgID is not registered, no shortcut is created.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;
            object shell = Activator.CreateInstance(shellType);
            object sc = shellType.InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
            Type scType = sc.GetType();
            scType.InvokeMember("TargetPath",
                System.Reflection.BindingFlags.SetProperty, null, sc,
                new object[] { Application.ExecutablePath });
            scType.InvokeMember("WorkingDirectory",
                System.Reflection.BindingFlags.SetProperty, null, sc,
                new object[] { AppConfig.Dir });
            scType.InvokeMember("IconLocation",
                System.Reflection.BindingFlags.SetProperty, null, sc,
                new object[] { Path.Combine(AppConfig.Dir, "evdatro.ico") });
            scType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
        }
    }
    // --------------------------------------------------------- settings dialog

    /// <summary>The setup dialog, so a till can be pointed at another server
    /// without opening a text file.</summary>
    static class SettingsPrompt
    {
        /// <summary>
        /// Edits are copied into config only after Save is pressed, and the caller does the saving.
        /// If the address is left blank, Kiosk and the port have still been changed on the object,
        /// but false is returned and Main exits without writing them.
        /// </summary>
        public static bool Show(AppConfig config)
        {
            Form f = new Form();
            f.Text = "Evdatro POS Client - setup";
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.MinimizeBox = false;
            f.MaximizeBox = false;
            f.ClientSize = new Size(470, 190);

            Label lblUrl = new Label();
            lblUrl.Text = "Address of the Evdatro system on the server:";
            lblUrl.SetBounds(12, 15, 440, 18);

            TextBox txtUrl = new TextBox();
            // A blank setting is shown as a sample address, ready to be edited.
            txtUrl.Text = string.IsNullOrEmpty(config.ServerUrl)
                ? "http://192.168.1.10/evdatro-pms/pms/" : config.ServerUrl;
            txtUrl.SetBounds(12, 36, 446, 24);

            Label lblHint = new Label();
            lblHint.Text = "This is the same address the till uses in the browser today.";
            lblHint.ForeColor = SystemColors.GrayText;
            lblHint.SetBounds(12, 64, 446, 18);

            CheckBox chkKiosk = new CheckBox();
            chkKiosk.Text = "Full screen (kiosk) - hides the taskbar; press Ctrl+Alt+Del to get out";
            chkKiosk.Checked = config.Kiosk;
            chkKiosk.SetBounds(12, 92, 446, 22);

            Label lblPort = new Label();
            lblPort.Text = "Print service port:";
            lblPort.SetBounds(12, 122, 110, 20);

            TextBox txtPort = new TextBox();
            txtPort.Text = config.PrintPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            txtPort.SetBounds(124, 119, 70, 24);

            Button btnOk = new Button();
            btnOk.Text = "Save";
            btnOk.DialogResult = DialogResult.OK;
            btnOk.SetBounds(288, 150, 80, 28);

            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.SetBounds(378, 150, 80, 28);

            f.Controls.AddRange(new Control[] { lblUrl, txtUrl, lblHint, chkKiosk, lblPort, txtPort, btnOk, btnCancel });
            f.AcceptButton = btnOk;
            f.CancelButton = btnCancel;

            string ico = Path.Combine(AppConfig.Dir, "evdatro.ico");
            // The icon is optional, and the form keeps its default icon when the file is absent.
            if (File.Exists(ico)) f.Icon = new Icon(ico);

            // AcceptButton and CancelButton bind Enter and Esc. The DialogResult set on each
            // button closes the form with that result.
            if (f.ShowDialog() != DialogResult.OK) return false;

            config.ServerUrl = txtUrl.Text.Trim();
            config.Kiosk = chkKiosk.Checked;
            int port;
            // An invalid port is ignored without a message, and the previous one is kept. Example:
            // "70000" and "0" are rejected, and "9100" is accepted.
            if (int.TryParse(txtPort.Text.Trim(), out port) && port > 0 && port < 65536)
                config.PrintPort = port;

            return !string.IsNullOrEmpty(config.ServerUrl);
        }
    }
}
