/*
 * Publishes continuous testing properties to the Rider frontend's unit test host. At construction
 * it registers the three available run modes, each converted with its icon. It then keeps the
 * host's trigger mode in step with the application-wide setting for the component's lifetime.
 * RiderContinuousTestingModeExtensions performs the conversion, looking each mode up in a fixed
 * icon table.
 */
using System.Collections.Generic;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings;
using JetBrains.IDE.UI;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features;
using JetBrains.ReSharper.Host.Platform.Icons;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.ContinuousTesting;
using JetBrains.Rider.Model;
using JetBrains.UI.Icons;
using JetBrains.Util;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.ContinuousTesting
{
  [SolutionComponent]
  internal class RiderContinuousTestingPropertiesProvider
  {
    public RiderContinuousTestingPropertiesProvider(
      Lifetime lifetime,
      ISettingsStore settingsStore,
      SolutionModel solutionModel,
      IconHost iconHost
    )
    {
      var rdUnitTestHost = solutionModel.GetCurrentSolution().GetRdUnitTestHost();

      // The modes are added once, in the order listed here.
      rdUnitTestHost.ContinuousTestingProperties.AvailableRunModes.AddRange(new[]
      {
        VelriRoContinuousTestingModes.RunAll.ToRd(iconHost),
        VelriRoContinuousTestingModes.RunNewAndOutdated.ToRd(iconHost),
        VelriRoContinuousTestingModes.CoverNewAndOutdated.ToRd(iconHost),
      });

      var boundToContextLive = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      // WithBuild maps to With_build, and every other value maps to On_save.
      boundToContextLive.GetValueProperty(lifetime, ContinuousTestingSettings.TriggerModeExpression)
        .FlowInto(lifetime, rdUnitTestHost.ContinuousTestingProperties.TriggerMode,
          triggerMode => triggerMode == ContinuousTestingTriggerMode.WithBuild
            ? RdContinuousTestingTriggerMode.With_build
            : RdContinuousTestingTriggerMode.On_save);
    }
  }

  internal static class RiderContinuousTestingModeExtensions
  {
    /// <summary>
    /// The keys are the three predefined mode instances, so a lookup depends on how
    /// ContinuousTestingMode compares for equality.
    /// </summary>
    private static readonly IReadOnlyDictionary<ContinuousTestingMode, IconId>
      ourIcons = new Dictionary<ContinuousTestingMode, IconId>
      {
        {VelriRoContinuousTestingModes.RunAll, JetBrains.velriRo.Ide.Core.Resources.UnitTestingCoverageThemedIcons.ContinuousTestingModeRunAll.Id},
        {VelriRoContinuousTestingModes.RunNewAndOutdated, JetBrains.velriRo.Ide.Core.Resources.UnitTestingCoverageThemedIcons.ContinuousTestingModeRunOutdated.Id},
        {VelriRoContinuousTestingModes.CoverNewAndOutdated, JetBrains.velriRo.Ide.Core.Resources.UnitTestingCoverageThemedIcons.ContinuousTestingModeCover.Id},
      };

    public static RdContinuousTestingModeDescriptor ToRd(
      this ContinuousTestingMode continuousTestingMode,
      IconHost iconHost
    )
    {
      // A mode missing from the table gets a null icon model rather than causing an error.
      var iconModel = ourIcons.TryGetValue(continuousTestingMode, out var iconId)
        ? iconHost.Transform(iconId)
        : null;
      // The id and presentable name are copied unchanged into the descriptor.
      return new RdContinuousTestingModeDescriptor(continuousTestingMode.Id, continuousTestingMode.PresentableName,
        iconModel);
    }
  }
}
