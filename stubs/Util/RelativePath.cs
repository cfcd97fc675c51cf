// Stand-in for JetBrains.Util.RelativePath: a relative path whose parts are joined by `/` and compared case-insensitively.
using System;

namespace JetBrains.Util
{
  public sealed class RelativePath : IEquatable<RelativePath>
  {
    private RelativePath(string path) { Path = path.Replace('\\', '/').Trim('/'); }

    public string Path { get; }
    public string FullPath => Path;
    public string Name => Path.Substring(Path.LastIndexOf('/') + 1);

    public static readonly RelativePath Empty = new RelativePath("");

    public static RelativePath Parse(string path) => new RelativePath(path);
    public RelativePath Combine(string name) => Path.Length == 0 ? new RelativePath(name) : this / name;
    public static RelativePath TryParse(string path) => new RelativePath(path ?? "");

    public bool StartsWith(RelativePath prefix) =>
      prefix.Path.Length == 0 || Equals(prefix) || Path.StartsWith(prefix.Path + "/", StringComparison.OrdinalIgnoreCase);

    public static explicit operator RelativePath(string path) => new RelativePath(path);
    public static RelativePath operator /(RelativePath left, string right) => new RelativePath(left.Path + "/" + right);

    public bool Equals(RelativePath other) => other != null && string.Equals(Path, other.Path, StringComparison.OrdinalIgnoreCase);
    public override bool Equals(object obj) => Equals(obj as RelativePath);
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Path);
    public override string ToString() => Path;
  }

  public static class RelativePathEx
  {
    public static RelativePath AsRelativePath(this string path) => (RelativePath)path;
  }
}
