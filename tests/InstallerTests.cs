/*
 * Runs the EvraRia installer silently and graphically inside a throwaway Machine, then checks what
 * it leaves behind: files, config.json, the Add/Remove entry, kept printers and a running client.
 * It also runs the client's uninstall, first declined and then silent, and checks that the switch
 * parser turns raw arguments into the expected Options. Under Mono the registry is kept as files
 * under HOME, so the Add/Remove entry is checked as a folder there.
 */
using System.Diagnostics;
using System.IO;
using EvraRia;
using Xunit;

namespace Tests
{
    /// <summary>EvraRia.exe, the installer, and the client's uninstall that undoes it.</summary>
    public class InstallerTests
    {
        const string Till = "http://127.0.0.1:8080/till/";
        /// <summary>
        /// This is the path of the uninstaller's Add/Remove key in Mono's file-based registry, with
        /// every part in lower case; values.xml inside it holds the key's values.
        /// </summary>
        const string AddRemoveKey = ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/evdatroposclient";

        [Fact]
        public void SilentInstall_puts_a_working_client_into_an_empty_folder_and_keeps_printers()
        {
            using (Machine m = new Machine())
            {
                string dir = Path.Combine(m.Home, "Evdatro POS");
                string output;
                // Without /url a silent install fails with exit code 1 and prints only this one
                // line.
                Assert.Equal(1, m.Run(Machine.InstallerExe, "/silent", out output));
                Assert.Equal("FAILED: No server address was given.", output.Trim());

                // The install folder name contains a space, so the /dir switch is quoted as a
                // whole.
                Assert.Equal(0, m.Run(Machine.InstallerExe, "/silent /url=" + Till + " /port=18311 \"/dir=" + dir + "\"", out output));
                string[] lines = output.Trim().Split('\n');
                Assert.Equal("Printing works on this computer - no XAMPP needed.", lines[lines.Length - 1]);
                Assert.True(File.Exists(Path.Combine(dir, "php/php.exe")));
                Assert.True(File.Exists(Path.Combine(dir, "print-new/api/printers.php")));
                string config = File.ReadAllText(Path.Combine(dir, "config.json"));
                Assert.Contains("\"server_url\": \"" + Till + "\"", config);
                Assert.Contains("\"print_port\": 18311", config);
                // The Add/Remove entry's command must run the client with the uninstall switch.
                Assert.Contains("/uninstall", File.ReadAllText(Path.Combine(m.Home, AddRemoveKey, "values.xml")));

                // An update keeps the printers already set up on this computer.
                File.WriteAllText(Path.Combine(dir, "print-new/data/printers.json"), "[{\"name\":\"Front\"}]");
                // The update gives no /port, and the printers file written just before must come
                // through untouched.
                Assert.Equal(0, m.Run(Machine.InstallerExe, "/silent /url=" + Till + " \"/dir=" + dir + "\"", out output));
                Assert.Contains("Kept the printers already set up on this computer.", output);
                Assert.Equal("[{\"name\":\"Front\"}]", File.ReadAllText(Path.Combine(dir, "print-new/data/printers.json")));
            }
        }

        [Fact]
        public void GraphicalInstall_prefills_the_earlier_address_installs_and_starts_the_client()
        {
            using (Machine m = new Machine())
            {
                string earlier = Path.Combine(m.LocalData, "Evdatro POS Client");
                Directory.CreateDirectory(earlier);
                // Because a config.json already exists in the per-user data folder, the installer
                // should prefill its address even though no /url is given.
                File.WriteAllText(Path.Combine(earlier, "config.json"), "{\"server_url\": \"" + Till + "\"}");
                string dir = Path.Combine(m.Home, "client");
                m.FakeBrowser();

                Process setup = m.Start(Machine.InstallerExe, "/port=18312 /dir=" + dir);
                Machine.Keys("setup", "Return");
                // The installer's window is answered first; the window titled exactly "Evdatro POS
                // Client" comes next, and Return accepts it.
                Machine.Keys("^Evdatro POS Client$", "Return");
                Assert.True(setup.WaitForExit(60000));
                Assert.Contains("\"server_url\": \"" + Till + "\"", File.ReadAllText(Path.Combine(dir, "config.json")));
                // A print server answering on 18312 shows that the installer started the client
                // with the port it was given.
                Assert.True(Machine.WaitFor(delegate { return Machine.PrinterList(18312) != null; }), "client not started");
            }
        }

        [Fact]
        public void Uninstall_asks_first_and_removes_what_setup_put_here()
        {
            using (Machine m = new Machine())
            {
                string dir = Path.Combine(m.Home, "client");
                string exe = Path.Combine(dir, "EvdatroPos.exe");
                string profile = Path.Combine(m.LocalData, "Evdatro POS Client/browser/Default");
                string output;
                Assert.Equal(0, m.Run(Machine.InstallerExe, "/silent /url=" + Till + " /port=18313 /dir=" + dir, out output));
                // Creating a browser profile lets the test check that uninstall removes
                // KioskWindow.ProfileDir too.
                Directory.CreateDirectory(profile);

                Process p = m.Start(exe, "uninstall");
                Machine.Keys("^Evdatro POS Client$", "Tab Return");
                Assert.True(p.WaitForExit(30000));
                // Tab then Return gives an answer other than Yes, so the client's files must still
                // be there.
                Assert.True(File.Exists(exe));

                Assert.Equal(0, m.Run(exe, "uninstall /silent", out output));
                Assert.False(Directory.Exists(dir));
                Assert.False(Directory.Exists(Path.Combine(m.Home, AddRemoveKey)));
                Assert.False(Directory.Exists(profile));
            }
        }

        [Fact]
        public void Options_follow_the_switch_rules()
        {
            // Switches are case-insensitive and may start with "--"; quotes around the dir value
            // are stripped, 70000 is beyond the 65535 TCP limit and gives 8181, /nodesktop turns
            // off only the desktop icon, and /bogus is ignored.
            Options o = Options.Parse(new string[] { "--URL=http://a/", "/dir=\"C:\\Evdatro\"", "/port=70000", "/kiosk", "/nodesktop", "/bogus" });
            Assert.Equal("http://a/", o.ServerUrl);
            Assert.Equal("C:\\Evdatro", o.InstallDir);
            Assert.Equal(8181, o.Port);
            Assert.True(o.Kiosk);
            Assert.False(o.DesktopIcon);
            Assert.True(o.StartWithWindows);
            Assert.False(o.Silent);
            Assert.True(o.LaunchWhenDone);

            // /quiet both makes the run silent and stops the launch at the end, an empty /dir=
            // falls back to the default folder, 9000 is kept, /noshortcuts turns off both
            // shortcuts, and "=kiosk" is not read as /kiosk.
            o = Options.Parse(new string[] { "/quiet", "/dir=", "/port=9000", "/noshortcuts", "=kiosk" });
            Assert.True(o.Silent);
            Assert.False(o.LaunchWhenDone);
            Assert.Equal(Setup.DefaultInstallDir, o.InstallDir);
            Assert.Equal(9000, o.Port);
            Assert.False(o.DesktopIcon);
            Assert.False(o.StartWithWindows);
            Assert.False(o.Kiosk);
        }
    }
}
