// Stand-in for dotTrace's snapshot viewer opener (JetBrains.Common.Util.Shell.Viewers): the viewers are programs of
// their own, not here; opening a snapshot in one is logged.
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Common.Util.Shell.Viewers
{
  [ShellComponent]
  public class OpenSnapshotUtil
  {
    /// <summary>The viewers' programs: none here.</summary>
    public IEnumerable<FileSystemPath> Executables => new FileSystemPath[0];

    public bool CanOpenInExternalViewer(FileSystemPath snapshot) => Executables.Any();

    public void OpenInExternalViewer(FileSystemPath snapshot, string presentableName, string reason) =>
      Logger.GetLogger<OpenSnapshotUtil>().Info($"No external viewer to open {presentableName} ({snapshot}) in, for {reason}");
  }
}
