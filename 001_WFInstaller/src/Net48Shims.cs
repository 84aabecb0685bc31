/*
 * Supplies two members that net48 lacks. IsAssignableTo swaps the arguments of IsAssignableFrom,
 * and ExtractToDirectory extracts a whole zip archive into a folder, creating the folders its
 * entries need first.
 */
using System.IO;
using System.IO.Compression;

namespace System
{
    /// <summary>
    /// Members of newer frameworks that the linked library files call and net48 lacks.
    /// </summary>
    internal static class Net48Shims
    {
        public static bool IsAssignableTo(this Type type, Type target) => target.IsAssignableFrom(type);

        public static void ExtractToDirectory(this ZipArchive archive, string destination, bool overwrite)
        {
            foreach (var entry in archive.Entries)
            {
                var path = Path.GetFullPath(Path.Combine(destination, entry.FullName));
                // An entry whose name ends in a slash is a folder with no data, so it is only
                // created.
                if (entry.FullName.EndsWith("/"))
                {
                    IO.Directory.CreateDirectory(path);
                    continue;
                }
                // ExtractToFile needs the target folder to exist already.
                IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                entry.ExtractToFile(path, overwrite);
            }
        }
    }
}
