/*
 * Extension that reports whether a launch is a continuous-testing launch by checking its component
 * container for a ContinuousTestingMarkerComponent.
 */
using JetBrains.Application.Components;
using JetBrains.Annotations;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider;
using JetBrains.ReSharper.UnitTestFramework.Launch;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting
{
  public static class ContinuousTestingLaunchDetector
  {
    public static bool IsContinuousTestingLaunch([NotNull] this IUnitTestLaunch launch)
    {
      return launch.ComponentContainer.HasComponent<ContinuousTestingMarkerComponent>();
    }
  }
}
