/*
 * Default debug options, under which intermediate coverage data is never kept.
 */
using JetBrains.Annotations;
using JetBrains.ProjectModel;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.HostProvider
{
  [SolutionComponent]
  public class DefaultCoverageHostControllerDebugModeOptions : ICoverageHostControllerDebugModeOptions
  {
    public bool KeepIntermediateData => false;
  }
}
