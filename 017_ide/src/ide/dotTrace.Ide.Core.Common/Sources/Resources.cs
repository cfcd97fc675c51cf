// dotTrace's string table and icon pack that the IDE integration names.
namespace JetBrains.DotTrace.DataStructures.resources
{
  public static class UIResources
  {
    public const string FailedToOpenSnapshot_UnsupportedFormat = "Failed to open the snapshot: its format is not supported.";
    public const string TooManySnapshotsSimulatneously = "You are about to {0} {1} snapshots simultaneously. Continue?";
    public const string DeleteSnapshotConfirmationMessage = "Do you really want to delete the snapshot from disk?";
    public const string DeleteSnapshotsConfirmationMessage = "Do you really want to delete the snapshots from disk?";
    public const string DeleteSnapshotError = "The snapshot could not be deleted.";
  }
}

namespace JetBrains.DotTrace.Ide.Core.Common.Icons
{
  using JetBrains.UI.Icons;

  public static class DotTraceThemedIcons
  {
    public sealed class DotTrace16 { public static readonly IconId Id = new IconId("DotTrace.DotTrace16"); }
    public sealed class UtrProfile { public static readonly IconId Id = new IconId("DotTrace.UtrProfile"); }
    public sealed class UtrProfileAll { public static readonly IconId Id = new IconId("DotTrace.UtrProfileAll"); }
  }
}
