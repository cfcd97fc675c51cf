/*
 * Reports whether a continuous-testing build request succeeded.
 */
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.Build
{
  [SolutionComponent]
  public class RiderBuildRequestInfoGetter : BuildRequestInfoGetter
  {
    public override bool GetSuccess(BuildRequestBase request)
    {
      // Success requires both flags to be false, so a cancelled build with no errors still counts
      // as a failure.
      return !request.HasErrors.Value && !request.HasCancelled.Value;
    }
  }
}
