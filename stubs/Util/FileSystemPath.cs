// Stand-in for JetBrains.Util.FileSystemPath: an absolute path of this machine, compared by its full text.
using System;
using System.IO;

namespace JetBrains.Util
{
  /// <summary>Whether a parsed path's text is shared with equal paths: the stand-in never shares, so this changes nothing.</summary>
  public enum FileSystemPathInternStrategy { INTERN, TRY_GET_INTERNED_BUT_DO_NOT_INTERN, DO_NOT_INTERN }

  public sealed class FileSystemPath : IEquatable<FileSystemPath>
  {
    public static readonly FileSystemPath Empty = new FileSystemPath("");

    private FileSystemPath(string fullPath) { FullPath = fullPath; }

    public static FileSystemPath Parse(string path) => path.Length == 0 ? Empty : new FileSystemPath(Path.GetFullPath(path));
    public static FileSystemPath Parse(string path, FileSystemPathInternStrategy internStrategy) => Parse(path);

    public string FullPath { get; }
    public bool IsEmpty => FullPath.Length == 0;
    public string Name => Path.GetFileName(FullPath);
    public FileSystemPath Directory => IsEmpty ? Empty : Parse(Path.GetDirectoryName(FullPath) ?? "");
    public FileSystemPath Combine(string relativePath) => Parse(Path.Combine(FullPath, relativePath));
    public FileSystemPath Combine(RelativePath relativePath) => Combine(relativePath.Path);
    public static FileSystemPath operator /(FileSystemPath path, RelativePath relativePath) => path.Combine(relativePath.Path);
    public bool ExistsFile => File.Exists(FullPath);
    public Existence Exists => ExistsFile ? Existence.File : ExistsDirectory ? Existence.Directory : Existence.Missing;

    public enum Existence { Missing, File, Directory }
    public DateTime FileModificationTimeUtc => File.GetLastWriteTimeUtc(FullPath);
    public bool ExistsDirectory => System.IO.Directory.Exists(FullPath);

    /// <summary>Empty for no path; a relative path stays relative. Off Windows `\` separates too.</summary>
    public static FileSystemPath TryParse(string path)
    {
      if (string.IsNullOrEmpty(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return Empty;
      if (Path.DirectorySeparatorChar == '/') path = path.Replace('\\', '/');
      return Path.IsPathRooted(path) ? Parse(path) : new FileSystemPath(path);
    }

    public bool IsAbsolute => Path.IsPathRooted(FullPath);
    /// <summary>False for a Windows drive path off Windows.</summary>
    public bool IsValidOnCurrentOS => !IsEmpty && (Path.DirectorySeparatorChar == '\\' || !(FullPath.Length > 1 && FullPath[1] == ':'));
    public bool IsRelativeToDriveRoot() => !IsAbsolute && (FullPath.StartsWith("/") || FullPath.StartsWith("\\"));
    public FileSystemPath MakeAbsoluteBasedOn(FileSystemPath directory) => directory.Combine(FullPath);
    public FileSystemPath Parent => Directory;
    public string ExtensionWithDot => Path.GetExtension(FullPath);
    public string ExtensionNoDot => ExtensionWithDot.TrimStart('.');
    public string NameWithoutExtension => Path.GetFileNameWithoutExtension(FullPath);
    public FileSystemPath AddSuffix(string suffix) => new FileSystemPath(FullPath + suffix);
    public static FileSystemPath CreateByCanonicalPath(string path) => Parse(path);
    public FileSystemPath ChangeExtension(string extension) => Parse(Path.ChangeExtension(FullPath, extension));
    public byte[] ReadAllBytes() => File.ReadAllBytes(FullPath);
    public T ReadStream<T>(Func<Stream, T> read) { using (var stream = File.OpenRead(FullPath)) return read(stream); }
    /// <summary>Deletes what the folder holds, and keeps the folder.</summary>
    public void DeleteChildren()
    {
      foreach (var child in System.IO.Directory.EnumerateFileSystemEntries(FullPath)) Parse(child).Delete();
    }
    public Stream OpenFileForReading() => File.OpenRead(FullPath);
    public FileSystemPath[] GetChildFiles(string pattern = "*", PathSearchFlags flags = PathSearchFlags.None) =>
      ExistsDirectory ? Array.ConvertAll(System.IO.Directory.GetFiles(FullPath, pattern), Parse) : new FileSystemPath[0];
    public FileSystemPath[] GetChildDirectories(string pattern) =>
      ExistsDirectory ? Array.ConvertAll(System.IO.Directory.GetDirectories(FullPath, pattern), Parse) : new FileSystemPath[0];
    public long GetFileLength() => new FileInfo(FullPath).Length;
    public DateTime FileLastAccessedTimeUtc => File.GetLastAccessTimeUtc(FullPath);
    /// <summary>The file's times, or null when there is no file.</summary>
    public FileSystemPathInfo Info => ExistsFile ? new FileSystemPathInfo(File.GetCreationTimeUtc(FullPath), File.GetLastWriteTimeUtc(FullPath)) : null;
    public FileSystemPath GetRootDir() => Parse(Path.GetPathRoot(FullPath));
    public System.Collections.Generic.IEnumerable<FileSystemPath> GetParentDirectories()
    {
      for (var directory = Directory; !directory.IsEmpty && directory != this; directory = directory.Directory == directory ? Empty : directory.Directory)
        yield return directory;
    }
    /// <summary>Deletes the file, or the folder with all it holds.</summary>
    public void Delete()
    {
      if (ExistsDirectory) System.IO.Directory.Delete(FullPath, true);
      else File.Delete(FullPath);
    }

    /// <summary>Deletes, trying again (a file may be held for a moment) up to the times given.</summary>
    public void Delete(int retries)
    {
      for (var attempt = 1; ; attempt++)
        try
        {
          if (ExistsDirectory || ExistsFile) Delete();
          return;
        }
        catch (IOException) when (attempt < retries)
        {
          System.Threading.Thread.Sleep(100);
        }
    }
    public Stream OpenStream(FileMode mode, FileAccess access) => File.Open(FullPath, mode, access);
    public Stream OpenFileForAppend() => new FileStream(FullPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
    public void WriteStream(Action<Stream> write)
    {
      using (var stream = File.Create(FullPath)) write(stream);
    }
    public static FileSystemPath operator /(FileSystemPath path, string relativePath) => path.Combine(relativePath);
    /// <summary>The path as the file functions of the OS take it.</summary>
    public string FileAccessPath => FullPath;
    public void DeleteFile() => File.Delete(FullPath);

    /// <summary>Copies the folder's files, those in its subfolders too, into the target folder.</summary>
    public void CopyDirectory(FileSystemPath target, bool overwrite)
    {
      foreach (var file in System.IO.Directory.EnumerateFiles(FullPath, "*", SearchOption.AllDirectories))
      {
        var copy = Path.Combine(target.FullPath, file.Substring(FullPath.Length).TrimStart(Path.DirectorySeparatorChar));
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(copy));
        File.Copy(file, copy, overwrite);
      }
    }
    public void WriteAllText(string text) => File.WriteAllText(FullPath, text);
    public Stream OpenFileForWriting() => File.Open(FullPath, FileMode.Create, FileAccess.Write);
    /// <summary>The path of the name under this folder (the short form of Windows' long paths is not made here).</summary>
    public FileSystemPath CombineWithShortName(string name) => Combine(name);
    public T ReadTextStream<T>(Func<TextReader, T> read)
    {
      using (var reader = File.OpenText(FullPath)) return read(reader);
    }

    /// <summary>The file's text, and its encoding.</summary>
    public FileText ReadAllText2(System.Text.Encoding encoding)
    {
      using (var reader = new StreamReader(FullPath, encoding ?? System.Text.Encoding.UTF8, true))
      {
        var text = reader.ReadToEnd();
        return new FileText(text, reader.CurrentEncoding);
      }
    }

    public readonly struct FileText
    {
      public FileText(string text, System.Text.Encoding encoding)
      {
        Text = text;
        Encoding = encoding;
      }

      public string Text { get; }
      public System.Text.Encoding Encoding { get; }
    }
    public void CreateDirectory() => System.IO.Directory.CreateDirectory(FullPath);
    public string QuoteIfNeeded() => FullPath.IndexOf(' ') >= 0 ? "\"" + FullPath + "\"" : FullPath;

    /// <summary>Opens the file; the handle is the caller's to close.</summary>
    public Microsoft.Win32.SafeHandles.SafeFileHandle OpenFileHandle(FileMode mode, FileAccess access, FileShare share,
      JetBrains.Interop.WinApi.Constants.FileFlagsAndAttributes flagsAndAttributes)
    {
      var stream = new FileStream(FullPath, mode, access, share, 1, FileOptions.None);
      GC.SuppressFinalize(stream);
      return stream.SafeFileHandle;
    }

    /// <summary>The path as seen from the folder, `..` where it lies outside.</summary>
    public RelativePath MakeRelativeTo(FileSystemPath folder)
    {
      var parts = FullPath.Split(Path.DirectorySeparatorChar);
      var folderParts = folder.FullPath.Split(Path.DirectorySeparatorChar);
      var common = 0;
      while (common < parts.Length && common < folderParts.Length && parts[common] == folderParts[common]) common++;
      var up = string.Concat(System.Linq.Enumerable.Repeat("../", folderParts.Length - common));
      return RelativePath.Parse(up + string.Join("/", parts, common, parts.Length - common));
    }
    public static bool operator ==(FileSystemPath left, FileSystemPath right) => Equals(left, right);
    public static bool operator !=(FileSystemPath left, FileSystemPath right) => !Equals(left, right);

    public bool Equals(FileSystemPath other) => !ReferenceEquals(other, null) && FullPath == other.FullPath;
    public override bool Equals(object obj) => Equals(obj as FileSystemPath);
    public override int GetHashCode() => FullPath.GetHashCode();
    public override string ToString() => FullPath;
  }

  public enum PathSearchFlags { None }

  public sealed class FileSystemPathInfo
  {
    public FileSystemPathInfo(DateTime creationTimeUtc, DateTime modificationTimeUtc)
    {
      CreationTimeUtc = creationTimeUtc;
      ModificationTimeUtc = modificationTimeUtc;
    }

    public DateTime CreationTimeUtc { get; }
    public DateTime ModificationTimeUtc { get; }
  }

  public static class FileSystemDefinition
  {
    public static FileSystemPath GetTempPath() => FileSystemPath.Parse(Path.GetTempPath());

    /// <summary>A new folder in the parent, named by the prefix and a unique suffix.</summary>
    public static FileSystemPath CreateTemporaryDirectory(FileSystemPath parent, string prefix)
    {
      var directory = parent / (prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
      System.IO.Directory.CreateDirectory(directory.FullPath);
      return directory;
    }

    /// <summary>Creates an empty file of a new name (the prefix, a random part, the extension) in the folder.</summary>
    public static FileSystemPath CreateTemporaryFile(FileSystemPath folder, string extension, string prefix)
    {
      while (true)
      {
        var path = folder.Combine(prefix + Guid.NewGuid().ToString("N").Substring(0, 8) + extension);
        try
        {
          new FileStream(path.FullPath, FileMode.CreateNew).Dispose();
          return path;
        }
        catch (IOException) when (path.ExistsFile)
        {
        }
      }
    }
  }
}
