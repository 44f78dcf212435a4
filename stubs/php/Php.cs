// Stand-in for the bundled Windows php\php.exe, for running the client under Mono on Linux. It hands
// its arguments unchanged to Debian's php (package php-cli) and replaces itself with it (execvp), so
// the process that PrintService starts, and stops, is the PHP server itself.
using System;
using System.Runtime.InteropServices;

namespace Stubs
{
    static class Php
    {
        [DllImport("libc", SetLastError = true)]
        static extern int execvp(string file, string[] argv);

        static int Main(string[] args)
        {
            // argv ends with a null entry, as execvp expects.
            string[] argv = new string[args.Length + 2];
            argv[0] = "php";
            args.CopyTo(argv, 1);
            execvp("php", argv);
            // execvp returns only when php could not be started.
            Console.Error.WriteLine("php.exe stand-in: could not start Debian's php (errno " +
                Marshal.GetLastWin32Error() + ")");
            return 127;
        }
    }
}
