using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.velriRo.Interactive.Core.DocumentsMarkup.Model.Interface
{
  /// <summary>The folder under which a snapshot's source files are looked for (the solution's, in the IDE).</summary>
  public interface IPathMappingRootProvider
  {
    IProperty<FileSystemPath> RootPath { get; }
  }
}
