using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace EvdatroPos
{
    /// <summary>
    /// The running client: the print service, the till window, the tray icon, and
    /// the listener for a second launch (Program.ActivateSignal).
    /// </summary>
    class TrayApp : ApplicationContext
    {
        readonly AppConfig config;
        readonly bool printOnly;
        readonly PrintService service;
        NotifyIcon icon;
        Control ui;
        EventWaitHandle activate;
        RegisteredWaitHandle activateWait;

        public TrayApp(AppConfig config, bool printOnly)
        {
            this.config = config;
            this.printOnly = printOnly;

            // A failure throws out of here, and Main shows it as "could not start".
            service = new PrintService(config.PrintPort);
            service.Start();
            Application.ApplicationExit += delegate { Cleanup(); };

            if (config.ShowTrayIcon) ShowIcon();

            if (printOnly) return;

            // A control made on this thread, so that a second launch can open the till on it.
            ui = new Control();
            ui.CreateControl();
            activate = new EventWaitHandle(false, EventResetMode.AutoReset, Program.ActivateSignal);
            activateWait = ThreadPool.RegisterWaitForSingleObject(activate,
                delegate { ui.BeginInvoke(new MethodInvoker(OpenTill)); }, null, Timeout.Infinite, false);

            if (config.OpenWindowOnStart) OpenTill();
        }

        // ---- till

        void OpenTill()
        {
            try
            {
                KioskWindow.Open(config, config.ServerUrl);
            }
            catch (Exception ex)
            {
                // The client and its print service go on without a till window.
                MessageBox.Show(ex.Message, Program.ShortName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ---- tray icon

        void ShowIcon()
        {
            string ico = Path.Combine(AppConfig.Dir, "evdatro.ico");
            ContextMenu menu = new ContextMenu();
            if (!printOnly) menu.MenuItems.Add("Open till", delegate { OpenTill(); });
            menu.MenuItems.Add("Exit", delegate { ExitThread(); });

            icon = new NotifyIcon();
            icon.Icon = File.Exists(ico) ? new Icon(ico) : SystemIcons.Application;
            icon.Text = Program.ShortName;
            icon.ContextMenu = menu;
            if (!printOnly) icon.DoubleClick += delegate { OpenTill(); };
            icon.Visible = true;
        }

        // ---- exit

        protected override void ExitThreadCore()
        {
            Cleanup();
            base.ExitThreadCore();
        }

        /// <summary>Stops the print service and takes the icon away; safe to call twice.</summary>
        void Cleanup()
        {
            if (activateWait != null) activateWait.Unregister(null);
            activateWait = null;
            service.Stop();
            if (icon != null)
            {
                icon.Visible = false;
                icon.Dispose();
                icon = null;
            }
        }
    }
}
