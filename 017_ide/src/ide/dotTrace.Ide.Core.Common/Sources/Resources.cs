// dotTrace's string table and icon pack that the IDE integration names.
namespace JetBrains.DotTrace.DataStructures.resources
{
  /// <summary>
  /// Every member is a `const`, so C# copies each text into any assembly that uses it at compile
  /// time. Changing a message takes effect in other assemblies only after they are rebuilt.
  /// </summary>
  public static class UIResources
  {
    public const string FailedToOpenSnapshot_UnsupportedFormat = "Failed to open the snapshot: its format is not supported.";
    /// <summary>
    /// Takes two format arguments, the action and then the count. For example, "open" and 12 give
    /// "You are about to open 12 snapshots simultaneously. Continue?"
    /// </summary>
    public const string TooManySnapshotsSimulatneously = "You are about to {0} {1} snapshots simultaneously. Continue?";
    public const string DeleteSnapshotConfirmationMessage = "Do you really want to delete the snapshot from disk?";
    public const string DeleteSnapshotsConfirmationMessage = "Do you really want to delete the snapshots from disk?";
    public const string DeleteSnapshotError = "The snapshot could not be deleted.";
    public const string ProfilingApiMessage = "Profiling is controlled by the application through the profiling API";
    public const string ProfilingTestsMessage = "Profiling unit tests";
    public const string WaitingForWeb = "Waiting for the web application to start...";
    /// <summary>
    /// The single format argument is put into the sentence as given. For example, "Mono" gives
    /// "Waiting for a Mono application to start...".
    /// </summary>
    public const string WaitingForXRuntime = "Waiting for a {0} application to start...";
    /// <summary>
    /// The four call-tree texts form two fold/unfold pairs, one pair for recursive calls and one
    /// for system calls.
    /// </summary>
    public const string CallTreeRecursiveFold = "Fold recursive calls";
    public const string CallTreeRecursiveUnfold = "Unfold recursive calls";
    public const string CallTreeSystemFold = "Fold system calls";
    public const string CallTreeSystemUnfold = "Unfold system calls";
    public const string FollowSelectionButtonTooltip = "Show the top methods of the call tree's selection";
    public const string HideSystemFunctionsButtonTooltip = "Hide system functions (their own time goes to the user functions calling them)";

    /// <summary>
    /// Nested static classes group further texts by area, so callers write
    /// `UIResources.Snapshot.Files` or `UIResources.Attach.NamedPipeServerTitle`.
    /// </summary>
    public static class Snapshot
    {
      public const string Files = "Snapshot files";
    }

    public static class Attach
    {
      public const string NamedPipeServerTitle = "Waiting for the profiled process to connect";
    }
  }
}

namespace JetBrains.DotTrace.Ide.Core.Common.Icons
{
  using JetBrains.UI.Icons;

  /// <summary>
  /// Each nested sealed class stands for one icon and holds only its `IconId`, read as, for
  /// example, `DotTraceThemedIcons.UtrProfile.Id`. Being `static readonly` rather than `const`,
  /// each id is built when its class is first used, not copied into callers.
  /// </summary>
  public static class DotTraceThemedIcons
  {
    public sealed class DotTrace16 { public static readonly IconId Id = new IconId("DotTrace.DotTrace16"); }
    public sealed class UtrProfile { public static readonly IconId Id = new IconId("DotTrace.UtrProfile"); }
    public sealed class UtrProfileAll { public static readonly IconId Id = new IconId("DotTrace.UtrProfileAll"); }
  }
}
