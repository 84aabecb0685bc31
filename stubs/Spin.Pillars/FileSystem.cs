// Replacement for the Spin.Pillars file system (not served by any registry): the members the
// project calls, over System.IO. Paths may arrive Windows-style; both separators are accepted.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using IO = System.IO;

namespace Spin.Pillars.FileSystem
{
   public abstract class Directory
   {
      protected Directory(string path) => PathedName = OS.OsPath.Normalize(path);

      /// <summary>The full path.</summary>
      public string PathedName { get; }
      public string Name => Path.GetFileName(PathedName.TrimEnd(Path.DirectorySeparatorChar));
      public Directory? ParentDirectory
      {
         get
         {
            var parent = Path.GetDirectoryName(PathedName.TrimEnd(Path.DirectorySeparatorChar));
            return string.IsNullOrEmpty(parent) ? null : new OS.OsDirectory(parent!);
         }
      }

      public bool Exists() => IO.Directory.Exists(PathedName);
      public Task<bool> ExistsAsync() => Task.FromResult(Exists());
      public void Create() => IO.Directory.CreateDirectory(PathedName);
      public void Delete(bool recursive = false) => IO.Directory.Delete(PathedName, recursive);

      public File GetFile(string name) => new OS.OsFile(Path.Combine(PathedName, OS.OsPath.Separators(name)));
      public Directory GetDirectory(string name) => new OS.OsDirectory(Path.Combine(PathedName, OS.OsPath.Separators(name)));
      public bool ContainsFile(string name) => GetFile(name).Exists();

      /// <summary>Lists nothing for a missing folder.</summary>
      public IEnumerable<File> GetFiles()
         => Exists() ? IO.Directory.GetFiles(PathedName).Select(x => (File)new OS.OsFile(x)) : Enumerable.Empty<File>();
      public IEnumerable<Directory> GetDirectories()
         => Exists() ? IO.Directory.GetDirectories(PathedName).Select(x => (Directory)new OS.OsDirectory(x)) : Enumerable.Empty<Directory>();

      /// <summary>Copies this folder's files (and, when recursive, its sub-folders) into the target.</summary>
      public void CopyTo(Directory target, bool overwrite, bool recursive)
      {
         target.Create();
         foreach (var file in GetFiles())
            IO.File.Copy(file.PathedName, Path.Combine(target.PathedName, file.Name), overwrite);
         if (recursive)
            foreach (var directory in GetDirectories())
               directory.CopyTo(target.GetDirectory(directory.Name), overwrite, true);
      }

      public override string ToString() => PathedName;
   }

   public abstract class File
   {
      protected File(string path) => PathedName = OS.OsPath.Normalize(path);

      /// <summary>The full path.</summary>
      public string PathedName { get; }
      public string Name => Path.GetFileName(PathedName);
      public string NameLessExtension => Path.GetFileNameWithoutExtension(PathedName);
      /// <summary>The extension without its dot, e.g. "txt".</summary>
      public string Extension => Path.GetExtension(PathedName).TrimStart('.');
      public Directory ParentDirectory => new OS.OsDirectory(Path.GetDirectoryName(PathedName)!);

      public bool Exists() => IO.File.Exists(PathedName);
      public Task<bool> ExistsAsync() => Task.FromResult(Exists());
      public void Delete() => IO.File.Delete(PathedName);

      public string ReadAllText() => IO.File.ReadAllText(PathedName);
      public Task<string> ReadAllTextAsync() => Task.FromResult(ReadAllText());
      public string[] ReadAllLines() => IO.File.ReadAllLines(PathedName);
      public Task<string[]> ReadAllLinesAsync() => Task.FromResult(ReadAllLines());
      public Stream OpenRead() => IO.File.OpenRead(PathedName);
      public Task<Stream> OpenReadAsync() => Task.FromResult(OpenRead());
      /// <summary>Opens the file for writing, replacing its content.</summary>
      public Stream OpenWrite() => new FileStream(PathedName, FileMode.Create, FileAccess.Write);

      /// <summary>Replaces the file's content; with overwrite false an existing file is an error.</summary>
      public void Write(string text, bool overwrite = true, Encoding? encoding = null)
      {
         if (!overwrite && Exists())
            throw new IOException($"File '{PathedName}' already exists");
         IO.File.WriteAllText(PathedName, text, encoding ?? new UTF8Encoding(false));
      }

      public void MoveTo(File target, bool overwrite)
      {
         if (overwrite && target.Exists())
            target.Delete();
         IO.File.Move(PathedName, target.PathedName);
      }

      public override string ToString() => PathedName;
   }
}

namespace Spin.Pillars.FileSystem.OS
{
   public class OsDirectory : Directory
   {
      public OsDirectory(string path) : base(path) { }

      public static OsDirectory Parse(string path) => new OsDirectory(path);

      public new OsDirectory? ParentDirectory => (OsDirectory?)base.ParentDirectory;
      public new OsFile GetFile(string name) => (OsFile)base.GetFile(name);
      public new OsDirectory GetDirectory(string name) => (OsDirectory)base.GetDirectory(name);

      /// <summary>The running assembly's folder.</summary>
      public static OsDirectory CurrentExecuting
         => new OsDirectory(Path.GetDirectoryName(typeof(OsDirectory).Assembly.Location)!);
   }

   public class OsFile : File
   {
      public OsFile(string path) : base(path) { }

      public static OsFile Parse(string path) => new OsFile(path);

      public new OsDirectory ParentDirectory => (OsDirectory)base.ParentDirectory;
   }

   internal static class OsPath
   {
      public static string Separators(string path) => path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);

      /// <summary>Accepts either separator and resolves "..".</summary>
      public static string Normalize(string path) => Path.GetFullPath(Separators(path));
   }
}
