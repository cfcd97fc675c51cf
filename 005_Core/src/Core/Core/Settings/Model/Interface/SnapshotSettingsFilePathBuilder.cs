/*
 * Builds a snapshot's settings file path by appending ".settings" to the snapshot path, so
 * "a.snap" becomes "a.snap.settings".
 */
using JetBrains.Util;

namespace JetBrains.velriRo.Interactive.Core.Settings.Model.Interface
{
  public static class SnapshotSettingsFilePathBuilder
  {
    public static FileSystemPath GetSettingsFilePath(FileSystemPath snapshotFilePath)
    {
      return snapshotFilePath.AddSuffix(".settings");
    }
  }
}
