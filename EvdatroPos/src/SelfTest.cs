using System;
using System.IO;

namespace EvdatroPos
{
    /// <summary>
    /// EvdatroPos test: a short report on standard output, and whether the print
    /// service answers here. The installer runs it after every install and looks
    /// for the "status        : OK" line. No window is shown.
    /// </summary>
    static class SelfTest
    {
        public static int Run()
        {
            AppConfig config = AppConfig.Load();
            PrintService service = new PrintService(config.PrintPort);

            Line("program folder", AppConfig.Dir);
            Line("config file", AppConfig.FilePath + Found(File.Exists(AppConfig.FilePath)));
            Line("server_url", string.IsNullOrEmpty(config.ServerUrl) ? "(not set)" : config.ServerUrl);
            Line("php", PrintService.PhpExe + Found(File.Exists(PrintService.PhpExe)));
            Line("print-new", PrintService.PrintNewDir + Found(Directory.Exists(PrintService.PrintNewDir)));
            Line("checking", service.HealthUrl);

            try
            {
                // Start leaves alone a service that already answers, such as a running client's,
                // and Stop then only ends what this test started.
                service.Start();
                if (!service.IsUp(5000))
                    throw new Exception("The print service did not answer at " + service.HealthUrl);
                Line("status", "OK");
                return 0;
            }
            catch (Exception ex)
            {
                Line("status", "FAILED - " + ex.Message);
                return 1;
            }
            finally
            {
                service.Stop();
            }
        }

        static string Found(bool found)
        {
            return found ? "  (found)" : "  (missing)";
        }

        // ---- output

        /// <summary>One report line: the label padded to 14 characters, then ": ".</summary>
        static void Line(string label, string value)
        {
            Console.WriteLine(label.PadRight(14) + ": " + value);
        }
    }
}
