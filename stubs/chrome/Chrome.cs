// Stand-in for Edge/Chrome (chrome.exe), for running the client under Mono on Linux. It hands the
// till window on to Debian's chromium (package chromium) and replaces itself with it (execvp). The
// client's Windows paths come with backslashes, which become slashes here; as root, chromium also
// needs --no-sandbox.
using System;
using System.Runtime.InteropServices;

namespace Stubs
{
    static class Chrome
    {
        [DllImport("libc", SetLastError = true)]
        static extern int execvp(string file, string[] argv);

        [DllImport("libc")]
        static extern uint geteuid();

        static int Main(string[] args)
        {
            bool root = geteuid() == 0;
            // argv ends with a null entry, as execvp expects.
            string[] argv = new string[args.Length + (root ? 3 : 2)];
            argv[0] = "chromium";
            for (int i = 0; i < args.Length; i++)
                argv[i + 1] = args[i].Replace('\\', '/');
            if (root) argv[args.Length + 1] = "--no-sandbox";
            execvp("chromium", argv);
            // execvp returns only when chromium could not be started.
            Console.Error.WriteLine("chrome.exe stand-in: could not start Debian's chromium (errno " +
                Marshal.GetLastWin32Error() + ")");
            return 127;
        }
    }
}
