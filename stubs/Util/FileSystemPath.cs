// Stand-in for JetBrains.Util.FileSystemPath: an absolute path of this machine, compared by its full text.
using System;
using System.IO;

namespace JetBrains.Util
{
  public sealed class FileSystemPath : IEquatable<FileSystemPath>
  {
    public static readonly FileSystemPath Empty = new FileSystemPath("");

    private FileSystemPath(string fullPath) { FullPath = fullPath; }

    public static FileSystemPath Parse(string path) => path.Length == 0 ? Empty : new FileSystemPath(Path.GetFullPath(path));

    /// <summary>The path, or Empty for null or what is no path.</summary>
    public static FileSystemPath TryParse(string path)
    {
      try { return Parse(path ?? ""); }
      catch (ArgumentException) { return Empty; }
    }

    public string FullPath { get; }
    public bool IsEmpty => FullPath.Length == 0;
    public string Name => Path.GetFileName(FullPath);
    public FileSystemPath Directory => IsEmpty ? Empty : Parse(Path.GetDirectoryName(FullPath) ?? "");
    public FileSystemPath Combine(string relativePath) => Parse(Path.Combine(FullPath, relativePath));
    public static FileSystemPath operator /(FileSystemPath path, string relativePath) => path.Combine(relativePath);
    public bool ExistsFile => File.Exists(FullPath);
    public bool ExistsDirectory => System.IO.Directory.Exists(FullPath);

    public bool Equals(FileSystemPath other) => other != null && FullPath == other.FullPath;
    public override bool Equals(object obj) => Equals(obj as FileSystemPath);
    public override int GetHashCode() => FullPath.GetHashCode();
    public override string ToString() => FullPath;
  }

  public static class FileSystemPathEx
  {
    public static bool IsNullOrEmpty(this FileSystemPath path) => path == null || path.IsEmpty;
  }
}
