using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.Models
{
  /// <summary>Where a profiler's distribution is: its folder, and whether the user chose it.</summary>
  public readonly struct ProfilerLocationInfo
  {
    public ProfilerLocationInfo(FileSystemPath folder, bool isCustom)
    {
      Folder = folder;
      IsCustom = isCustom;
    }

    public FileSystemPath Folder { get; }
    public bool IsCustom { get; }
  }
}
