/*
 * Forwards every value of the path mapping root to the snapshot's path mapping consumer for as
 * long as the snapshot lives.
 */
using JetBrains.velriRo.Shared.Tasks;
using JetBrains.velriRo.Interactive.Core.DocumentsMarkup.Model.Interface;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup.PathMapping;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.velriRo.Interactive.Core.DocumentsMarkup.Model
{
  [SnapshotClientModelComponent]
  internal class SnapshotPathMappingRootConsumer
  {
    public SnapshotPathMappingRootConsumer(Lifetime lifetime, IPathMappingRootProvider pathMappingRootProvider,
      IPathMappingRootConsumer pathMappingRootConsumer, ILogger logger)
    {
      pathMappingRootProvider.RootPath.ForEachValue(lifetime, (Lifetime lt, FileSystemPath path) =>
      {
        // Skips the update once the outer lifetime has ended.
        if (!lifetime.IsAlive)
          return;
        // A null root is sent as a null path, and a failed asynchronous call is logged instead of
        // thrown.
        var task = pathMappingRootConsumer.SetPathMappingRoot(path?.FullPath);
        TaskExtensions.LogOnFaulted(task, logger, false);
      });
    }
  }
}
