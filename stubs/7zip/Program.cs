/*
 * Stand-in for 7-Zip's Windows console tools, which SevenZipRuntime embeds and runs. Built as
 * 7z.exe it runs Debian's 7z (p7zip-full), and a copy named 7zr.exe runs 7zr (p7zip), with the same
 * arguments. It replaces its own process with that tool, so the exit code, stdout, stderr and a
 * kill all reach the tool unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SevenZipStub
{
    internal static class Program
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int execvp(string file, string[] argv);

        private static int Main(string[] args)
        {
            string tool = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
            // execvp returns only when the tool could not be started.
            execvp(tool, new[] { tool }.Concat(args).Concat(new string[] { null }).ToArray());
            Console.Error.WriteLine("Could not run " + tool + ": error " + Marshal.GetLastWin32Error());
            return 2;
        }
    }
}
