using DPA.Plugin.Interfaces;
using JetBrains.Collections.Viewable;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model;

namespace JetBrains.DPA.Ide.Core.IdeEvents
{
  // Tells the solution's statistics what the user was shown: issues in the status bar, the tool window with issues in it.
  public class UIEventsStatistics
  {
    public UIEventsStatistics(Lifetime lifetime, DpaModel dpaModel, IndicatorIssuesCount indicatorIssuesCount, IDpaSolutionStatistics statistics)
    {
      indicatorIssuesCount.Count.Subscribe(lifetime, count =>
      {
        if (count > 0) statistics.IssuesShownInStatusBar();
      });
      dpaModel.IsToolWindowVisible.Advise(lifetime, isVisible =>
      {
        if (isVisible && dpaModel.StatusBarState.Value?.IssuesCount > 0) statistics.UIShownWithIssuesDetected();
      });
    }
  }
}
