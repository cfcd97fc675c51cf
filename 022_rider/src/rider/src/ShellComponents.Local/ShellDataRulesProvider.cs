/*
 * Registers this provider with the Rider data rule provider on construction, for as long as the
 * given lifetime lasts.
 */
using JetBrains.Application;
using JetBrains.Lifetimes;

namespace JetBrains.DotTrace.Ide.Rider.ShellComponents
{
  [ShellComponent]
  public class ShellDataRulesProvider : RiderBeControlsDataRuleProvider, IRiderDataRuleProviderPerShell
  {
    public ShellDataRulesProvider(Lifetime lifetime, RiderDataRuleProvider riderDataRuleProvider)
    {
      riderDataRuleProvider.AddDataRuleProvider(lifetime, this);
    }
  }
}
