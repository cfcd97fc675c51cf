/*
 * Supplies a shell-wide default path mapping root, exposed as the shared NullProperty instance
 * instead of a real path.
 */
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.velriRo.Interactive.Core.DocumentsMarkup.Model.Interface
{
  [ShellComponent]
  public class DefaultPathMappingRootProvider : IPathMappingRootProvider
  {
    public IProperty<FileSystemPath> RootPath => NullProperty<FileSystemPath>.Instance;
  }
}
