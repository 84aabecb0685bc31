// Stand-in for the installed program the installer launches (app/electron.exe in each release
// archive). It says which version started and from which folder, then exits. The version is the
// text of version.txt, which stubs/ReleaseServer/make-releases.sh puts next to it in the archive.

using System;
using System.IO;

namespace TempusApp
{
    public static class Program
    {
        public static int Main()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string versionFile = Path.Combine(folder, "version.txt");
            string version = File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "(no version.txt)";

            Console.WriteLine($"Tempus {version} started from {folder}");
            return 0;
        }
    }
}
