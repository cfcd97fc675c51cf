/*
 * Combines data rules from three sources into one IRdDataRuleProvider. The sources are providers
 * added directly, providers added per solution, and the per-snapshot provider components of the
 * active snapshot. Each added provider is registered together with a lifetime. The active
 * snapshot's providers are tracked through a sink that follows snapshot changes.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.UIAutomation;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DotTrace.DataStructures.ViewModelSharedInterfaces;
using JetBrains.DotTrace.Ide.Core.Common.Options;
using JetBrains.Lifetimes;
using JetBrains.Platform.RdFramework.Actions.Backend;
using JetBrains.Rider.Model;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Rider.ShellComponents
{
  [ShellComponent]
  public class RiderDataRuleProvider : IRdDataRuleProvider
  {
    private readonly IDataSink<IEnumerable<IRdDataRuleProvider>> myCurrentSnapshotProviders;
    
    private readonly List<IRdDataRuleProvider> myDataRuleProviders = new List<IRdDataRuleProvider>();

    private readonly List<IRiderDataRuleProviderPerSolution> myCurrentSolutionProviders =
      new List<IRiderDataRuleProviderPerSolution>();

    public RiderDataRuleProvider(
      Lifetime lifetime,
      IActiveSnapshotComponentTracker activeSnapshot)
    {
      // The sink is re-evaluated whenever the active snapshot changes. It may hold null, which
      // GetDataRules treats as empty.
      myCurrentSnapshotProviders = activeSnapshot.Provider.TransformSafe(c => c.GetComponents<IRiderDataRuleProviderPerSnapshot>()).ToSink(lifetime);
    }

    public void AddSolutionDataRuleProvider(Lifetime lifetime, IRiderDataRuleProviderPerSolution provider)
    {
      myCurrentSolutionProviders.Add(lifetime, provider);
    }

    public void AddDataRuleProvider(Lifetime lifetime, IRdDataRuleProvider provider)
    {
      myDataRuleProviders.Add(lifetime, provider);
    }

    /// <summary>
    /// Rules are yielded lazily in this order: directly added providers, then per-solution
    /// providers, then the current snapshot's providers. The collections are read only when the
    /// result is enumerated, not when this method is called.
    /// </summary>
    public IEnumerable<IDataRule> GetDataRules(RdDataConstant constant)
    {
      foreach (var dataRule in
        myDataRuleProviders
          .Concat(myCurrentSolutionProviders)
          .Concat(myCurrentSnapshotProviders.Value.EmptyIfNull())
          .SelectMany(provider => provider.GetDataRules(constant)))
      {
        yield return dataRule;
      }
    }
  }
}
