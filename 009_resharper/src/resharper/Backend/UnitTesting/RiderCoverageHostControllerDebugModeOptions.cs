/*
 * Supplies the coverage host controller's keep-intermediate-data option from an application-wide
 * Rider unit testing setting, in place of the default implementation named in IHideImplementation.
 */
using System.Linq.Expressions;
using JetBrains.Application.Components;
using JetBrains.Application.Settings;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.HostProvider;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.Lifetimes;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting
{
  [SolutionComponent]
  public class RiderCoverageHostControllerDebugModeOptions
    : ICoverageHostControllerDebugModeOptions,
      IHideImplementation<DefaultCoverageHostControllerDebugModeOptions>
  {
    private readonly IProperty<bool> myKeepIntermediateData;

    public RiderCoverageHostControllerDebugModeOptions(Lifetime lifetime,
      ISettingsStore settingsStore)
    {
      // The property is bound live, so each read of KeepIntermediateData sees the current setting
      // until the lifetime ends.
      myKeepIntermediateData = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide)
        .GetValueProperty(lifetime,
                          (RiderUnitTestingSettings key) =>
                            key.KeepIntermediateCoverageResults);
    }

    public bool KeepIntermediateData => myKeepIntermediateData.Value;
  }
}
