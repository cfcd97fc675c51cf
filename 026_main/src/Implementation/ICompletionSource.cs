/*
 * Exposes the names of launched processes as a read-only string collection that raises change
 * events.
 */
using JetBrains.DataFlow;

namespace DPA.Plugin.Implementation {
  public interface ICompletionSource {
    IReadonlyCollectionEvents<string> LaunchedProcesses { get; }
  }
}
