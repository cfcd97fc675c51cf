using JetBrains.DataFlow;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.velriRo.Interactive.Core.PresentationState.Model.Interface
{
  /// <summary>How a snapshot is shown, kept in its settings file.</summary>
  public interface ISnapshotPresentationState
  {
    IProperty<bool> FlattenNamespaces { get; }
    IProperty<TargetFrameworkId[]> ExcludedTargetFrameworks { get; }
  }
}
