/*
 * Runs the built client from an unpacked install layout inside a throwaway Machine, and checks its
 * modes end to end: the self-test report, a normal start that serves printing and opens the till,
 * a start with no server address, print-only, and the settings window. Each test gives the client
 * its own print port, so a PrinterList call on that port can only reach the server that this
 * test's client started.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>EvdatroPos.exe, run from its install layout.</summary>
    public class ClientTests
    {
        const string Till = "http://127.0.0.1:8080/till/";

        static string Config(int port, string extra)
        {
            return "{\"server_url\": \"" + Till + "\", \"print_port\": " + port + extra + "}";
        }

        [Fact]
        public void SelfTest_reports_OK_and_the_reason_it_fails()
        {
            using (Machine m = new Machine())
            {
                string dir = m.Layout(Config(18301, ""));
                string output;
                Assert.Equal(0, m.Run(Path.Combine(dir, "EvdatroPos.exe"), "test", out output));
                // The status line is written last, so the trimmed output must end with it.
                Assert.EndsWith("status        : OK", output.Trim());
                Assert.Contains("server_url    : " + Till, output);
                // A null answer shows that the self-test stopped the print server it started once
                // it was done.
                Assert.Null(Machine.PrinterList(18301));

                File.Delete(Path.Combine(dir, "php/php.exe"));
                // The slash form "/test" is accepted as well; without php.exe, the test expects
                // this failure message and exit code 1.
                Assert.Equal(1, m.Run(Path.Combine(dir, "EvdatroPos.exe"), "/test", out output));
                Assert.Contains("status        : FAILED - The bundled PHP runtime is missing", output);
            }
        }

        [Fact]
        public void NormalStart_serves_printing_and_opens_the_till_in_its_own_profile()
        {
            using (Machine m = new Machine())
            {
                string dir = m.Layout(Config(18302, ", \"kiosk\": true"));
                string browserArgs = m.FakeBrowser();
                m.Start(Path.Combine(dir, "EvdatroPos.exe"), "");

                Assert.True(Machine.WaitFor(delegate { return File.Exists(browserArgs); }), "no browser started");
                Assert.Contains("\"success\":true", Machine.PrinterList(18302));
                string[] args = File.ReadAllLines(browserArgs);
                Assert.Contains("--app=" + Till, args);
                Assert.Contains("--start-fullscreen", args);
                string profile = Path.Combine(m.LocalData, "Evdatro POS Client/browser");
                // The profile path is passed to the browser as the client built it, with a
                // backslash before "browser".
                Assert.Contains("--user-data-dir=" + m.LocalData + "/Evdatro POS Client\\browser", args);
                string prefs = File.ReadAllText(Path.Combine(profile, "Default/Preferences"));
                Assert.Contains("\"credentials_enable_service\":false", prefs);
                Assert.Contains("\"password_manager_enabled\":false", prefs);
            }
        }

        [Fact]
        public void NormalStart_without_server_url_warns_and_exits_1()
        {
            using (Machine m = new Machine())
            {
                string dir = m.Layout("{\"print_port\": 18303}");
                Process p = m.Start(Path.Combine(dir, "EvdatroPos.exe"), "");
                // The warning window's title must match this regex exactly; Tab then Return
                // dismisses it.
                Machine.Keys("^Evdatro Client$", "Tab Return");
                Assert.True(p.WaitForExit(30000));
                Assert.Equal(1, p.ExitCode);
                Assert.Null(Machine.PrinterList(18303));
            }
        }

        [Fact]
        public void PrintOnly_serves_printing_without_a_till()
        {
            using (Machine m = new Machine())
            {
                string dir = m.Layout(Config(18304, ""));
                string browserArgs = m.FakeBrowser();
                m.Start(Path.Combine(dir, "EvdatroPos.exe"), "printonly");

                Assert.True(Machine.WaitFor(delegate { return Machine.PrinterList(18304) != null; }));
                // Gives a late browser launch two seconds to write its args file before the test
                // checks that none appeared.
                System.Threading.Thread.Sleep(2000);
                Assert.False(File.Exists(browserArgs));
            }
        }

        [Fact]
        public void Settings_Cancel_saves_nothing_and_Save_writes_config_then_starts()
        {
            using (Machine m = new Machine())
            {
                string dir = m.Layout(Config(18305, ""));
                string config = Path.Combine(dir, "config.json");
                string browserArgs = m.FakeBrowser();

                Process p = m.Start(Path.Combine(dir, "EvdatroPos.exe"), "settings");
                Machine.Keys("setup", "Escape");
                Assert.True(p.WaitForExit(30000));
                Assert.Equal(0, p.ExitCode);
                // Cancelling must leave config.json byte for byte as the test wrote it.
                Assert.Equal(Config(18305, ""), File.ReadAllText(config));

                // Mixed case with a dash prefix still selects the settings mode.
                m.Start(Path.Combine(dir, "EvdatroPos.exe"), "--Settings");
                Machine.Keys("setup", "Return");
                Assert.True(Machine.WaitFor(delegate { return File.Exists(browserArgs); }), "no browser started");
                // Saving rewrites the file in the client's own format, which adds show_tray_icon
                // alongside the kept server_url.
                Assert.Contains("\"show_tray_icon\": true", File.ReadAllText(config));
                Assert.Contains("\"server_url\": \"" + Till + "\"", File.ReadAllText(config));
                Assert.Contains("\"success\":true", Machine.PrinterList(18305));
            }
        }
    }
}
