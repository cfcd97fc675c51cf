using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.DataContext;
using JetBrains.Lifetimes;
using JetBrains.Platform.RdFramework.Actions.Backend;
using JetBrains.Rider.Model;

namespace JetBrains.DotTrace.Ide.Rider.ShellComponents
{
  /// <summary>The data rules of the dotTrace controls the frontend shows: each control's provider registered by its id,
  /// asked with the ids of the items selected in the control.</summary>
  public class RiderBeControlsDataRuleProvider : IRdDataRuleProvider
  {
    private readonly Dictionary<string, GetDataRules> myProviders = new Dictionary<string, GetDataRules>();

    public void RegisterDataRuleProvider(Lifetime lifetime, string controlId, GetDataRules getDataRules)
    {
      lifetime.Bracket(() =>
      {
        lock (myProviders) myProviders[controlId] = getDataRules;
      }, () =>
      {
        lock (myProviders)
          if (myProviders.TryGetValue(controlId, out var current) && current == getDataRules) myProviders.Remove(controlId);
      });
    }

    public IEnumerable<IDataRule> GetDataRules(RdDataConstant constant)
    {
      GetDataRules provider;
      var control = constant as BeControlDataConstant;
      lock (myProviders)
        if (control == null || !myProviders.TryGetValue(control.ControlId, out provider))
          return Enumerable.Empty<IDataRule>();
      return provider(control.Ids);
    }
  }

  /// <summary>A provider of the shell's controls' data rules, merged by RiderDataRuleProvider.</summary>
  public interface IRiderDataRuleProviderPerShell : IRdDataRuleProvider
  {
  }

  /// <summary>A provider of the solution's controls' data rules.</summary>
  public interface IRiderDataRuleProviderPerSolution : IRdDataRuleProvider
  {
  }

  /// <summary>A provider of the data rules of the controls of the snapshot shown.</summary>
  public interface IRiderDataRuleProviderPerSnapshot : IRdDataRuleProvider
  {
  }
}
