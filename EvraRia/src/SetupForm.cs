/*
 * Asks the user for the server address, print port, shortcut choices and kiosk mode, filled in
 * from the parsed options or an earlier config.json. The Install button checks the address and
 * copies the choices into the shared Options. It then runs Installer.Run on a background thread.
 * Progress lines and the final result are passed back to the UI thread with BeginInvoke, where
 * Finish turns the controls back on and shows the outcome. It can also start the installed
 * program.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace EvraRia
{
    /// <summary>The graphical install for people who double-click instead of using a script.</summary>
    internal class SetupForm : Form
    {
        /// <summary>
        /// The same object OnInstall changes and the worker thread and Finish later read.
        /// </summary>
        private readonly Options options;
        private readonly TextBox url = new TextBox();
        private readonly TextBox port = new TextBox();
        private readonly CheckBox desktop = new CheckBox();
        private readonly CheckBox startup = new CheckBox();
        private readonly CheckBox kiosk = new CheckBox();
        private readonly Button install = new Button();
        private readonly Button close = new Button();
        private readonly Label status = new Label();
        private readonly ProgressBar progress = new ProgressBar();

        public SetupForm(Options options)
        {
            this.options = options;

            Text = "Evdatro POS Client - setup";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            ClientSize = new Size(520, 330);
            Font = SystemFonts.MessageBoxFont;

            try
            {
                // A missing or unreadable "icon" resource leaves the default window icon.
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("icon");
                if (s != null) Icon = new Icon(s);
            }
            catch { }

            Label title = new Label();
            title.Text = "Evdatro POS Client";
            title.Font = new Font(Font.FontFamily, 13, FontStyle.Bold);
            title.SetBounds(18, 16, 480, 26);

            Label sub = new Label();
            sub.Text = "Puts the till on this computer: a desktop icon that opens the system in its own\n"
                     + "window, and receipt printing that runs here. XAMPP is not needed.";
            sub.ForeColor = SystemColors.GrayText;
            sub.SetBounds(20, 44, 480, 36);

            Label urlLabel = new Label();
            urlLabel.Text = "Address of the Evdatro system on the server:";
            urlLabel.SetBounds(20, 90, 480, 18);

            url.Text = options.ServerUrl != "" ? options.ServerUrl : ExistingServerUrl();
            url.SetBounds(20, 110, 480, 24);

            Label hint = new Label();
            hint.Text = "The same address this till uses in the browser today, for example";
            hint.ForeColor = SystemColors.GrayText;
            hint.SetBounds(20, 138, 480, 16);

            Label example = new Label();
            example.Text = "http://192.168.1.10/evdatro-pms/pms/";
            example.ForeColor = SystemColors.GrayText;
            example.SetBounds(20, 154, 480, 16);

            desktop.Text = "Put an icon on the desktop";
            desktop.Checked = options.DesktopIcon;
            desktop.SetBounds(20, 180, 260, 22);

            startup.Text = "Start when this computer starts";
            startup.Checked = options.StartWithWindows;
            startup.SetBounds(20, 202, 260, 22);

            kiosk.Text = "Full screen (kiosk)";
            kiosk.Checked = options.Kiosk;
            kiosk.SetBounds(290, 180, 210, 22);

            Label portLabel = new Label();
            portLabel.Text = "Print service port:";
            portLabel.SetBounds(290, 205, 110, 18);

            port.Text = options.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            port.SetBounds(400, 202, 60, 22);

            progress.SetBounds(20, 238, 480, 8);
            // Marquee style, because Installer.Run reports only step text and no amount of
            // progress.
            progress.Style = ProgressBarStyle.Marquee;
            progress.Visible = false;

            status.SetBounds(20, 252, 480, 34);
            status.ForeColor = SystemColors.GrayText;

            install.Text = "Install";
            install.SetBounds(320, 292, 90, 28);
            install.Click += new EventHandler(OnInstall);

            close.Text = "Cancel";
            close.SetBounds(418, 292, 82, 28);
            close.Click += delegate { Close(); };
            // The window's own close follows the Cancel button: not while the install runs.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // close is disabled only while an install runs, so the title-bar close is blocked
                // then. Other close reasons, such as Windows shutting down, still go through.
                if (!close.Enabled && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
            };

            Controls.AddRange(new Control[] {
                title, sub, urlLabel, url, hint, example, desktop, startup, kiosk,
                portLabel, port, progress, status, install, close
            });
            // Pressing Enter starts the install.
            AcceptButton = install;
        }

        /// <summary>On a machine that already had it, suggest the address it uses now.</summary>
        private static string ExistingServerUrl()
        {
            try
            {
                // The default install folder is checked, not options.InstallDir.
                string config = Path.Combine(Setup.DefaultInstallDir, "config.json");
                if (File.Exists(config))
                {
                    Match m = Regex.Match(File.ReadAllText(config),
                        @"""server_url""\s*:\s*""([^""]*)""");
                    if (m.Success && m.Groups[1].Value != "") return m.Groups[1].Value;
                }
            }
            catch { }
            // The same placeholder that OnInstall treats as no address.
            return "http://";
        }

        private void OnInstall(object sender, EventArgs e)
        {
            string server = url.Text.Trim();
            if (server == "" || server == "http://")
            {
                MessageBox.Show("Please type the address of the Evdatro system first.",
                    Setup.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                url.Focus();
                return;
            }

            options.ServerUrl = server;
            options.DesktopIcon = desktop.Checked;
            options.StartWithWindows = startup.Checked;
            options.Kiosk = kiosk.Checked;
            int p;
            // Text that is not a valid port quietly keeps the port the form opened with.
            if (int.TryParse(port.Text.Trim(), out p) && p > 0 && p < 65536) options.Port = p;

            // The controls are disabled before the thread starts, so a second click cannot start
            // another install.
            SetBusy(true);

            System.Threading.Thread worker = new System.Threading.Thread(delegate()
            {
                string error = null;
                try
                {
                    Installer.Run(options, delegate(string line)
                    {
                        // Progress lines arrive on the worker thread and are passed to the UI
                        // thread. The label shows only the latest line.
                        BeginInvoke(new MethodInvoker(delegate { status.Text = line; }));
                    });
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
                // Runs after every install, successful or not. A null error means success.
                BeginInvoke(new MethodInvoker(delegate { Finish(error); }));
            });
            // A background thread does not keep the process alive after the window ends.
            worker.IsBackground = true;
            worker.Start();
        }

        private void SetBusy(bool busy)
        {
            install.Enabled = !busy;
            close.Enabled = !busy;
            url.Enabled = !busy;
            port.Enabled = !busy;
            desktop.Enabled = !busy;
            startup.Enabled = !busy;
            kiosk.Enabled = !busy;
            progress.Visible = busy;
        }

        private void Finish(string error)
        {
            SetBusy(false);
            progress.Visible = false;

            if (error != null)
            {
                status.ForeColor = Color.Firebrick;
                status.Text = "Setup failed: " + error;
                return;
            }

            status.ForeColor = Color.ForestGreen;
            // status.Text still holds the last progress line, which is the self-test result, so it
            // is kept after "Done.".
            status.Text = "Done. " + status.Text
                        + (options.DesktopIcon ? "\nOpen the till from the Evdatro POS icon on the desktop."
                                               : "\nOpen the till from Evdatro in the Start menu.");
            install.Visible = false;
            close.Text = "Finish";

            // LaunchWhenDone is true unless /silent or /quiet was given.
            if (options.LaunchWhenDone)
            {
                DialogResult r = MessageBox.Show("Start Evdatro POS now?", Setup.AppName,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r == DialogResult.Yes)
                {
                    try
                    {
                        ProcessStartInfo psi = new ProcessStartInfo(
                            Path.Combine(options.InstallDir, "EvdatroPos.exe"));
                        psi.WorkingDirectory = options.InstallDir;
                        psi.UseShellExecute = true;
                        Process.Start(psi);
                        // The window closes only if the program started. On an error it stays open
                        // behind the message box.
                        Close();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, Setup.AppName, MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                }
            }
        }
    }
}
