/*
 * Drives the Dynamic Program Analysis status bar indicator by writing StatusBarState values into
 * the shared DpaModel. Over the host's lifetime it shows "ready" and "disabled" states with the
 * off icon, and in between UpdateIndicator maps the ETW host status, processing state and issue
 * count to a tooltip, icons and count. Icons are converted through the icon host before being
 * placed in the model.
 */
using System;
using DPA.Plugin.Interfaces.Services;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model;
using JetBrains.IDE.UI;
using JetBrains.DPA.Ide.Core.Presentation;
using JetBrains.UI.Icons;
using System.Linq;
using DPA.Plugin.DpaCollector.Etw;
using DPA.Plugin.Interfaces;
using JetBrains.Util;

namespace JetBrains.DPA.Ide.Core.IdeEvents
{
  public class DpaHost
  {
    public const string DynamicProgramAnalysis = "Dynamic Program Analysis";
    public const string HelpKeyword = "Dynamic_Program_Analysis";
    public const string HowToFixKeyword = "Fixing_Issues_Found_by_DPA";

    readonly DpaModel myModel;
    readonly IconHostBase myIconHost;

    public DpaHost(Lifetime lifetime, DpaModel model, IconHostBase iconHost)
    {
      myModel = model;
      myIconHost = iconHost;

      // The first action runs now and the second when the lifetime ends, so the indicator reads
      // "ready" on start and "disabled" on shutdown.
      lifetime.Bracket(() =>
      {
        NotifyState($"{DynamicProgramAnalysis} is ready");
      }, () =>
      {
        NotifyState($"{DynamicProgramAnalysis} is disabled");
      });
    }
    
    public void UpdateIndicator(bool etwHostIsRunning, ProcessingState state, int issuesCount, double progress)
    {
      var (tooltip, iconIds) = GetStatus(etwHostIsRunning, state, issuesCount);

      var icons = iconIds.ToList(icon => myIconHost.Transform(icon));
      myModel.StatusBarState.Value = new StatusBarState(icons, tooltip, issuesCount);
    }
    
    /// <summary>
    /// Processing shows the animation frames, with the issue count in the tooltip once it is above
    /// 0. Ready shows "not active" whenever the ETW host is down, whatever the count; otherwise it
    /// shows an error or no-error image with text such as "1 issue found" or "0 issues found". Any
    /// other state throws ArgumentOutOfRangeException.
    /// </summary>
    static (string Tooltip, IconId[] Icon) GetStatus(bool etwHostIsRunning, ProcessingState state, int issuesCount)
    {
      string IssuesFound(int count) => $"{DynamicProgramAnalysis}: {count} issue{(count == 0 || count > 1 ? "s" : "")} found";
      string InProgress() => $"{DynamicProgramAnalysis} is in progress";

      switch (state)
      {
        case ProcessingState.Processing:
          return (
            Tooltip: issuesCount > 0 ? IssuesFound(issuesCount) : InProgress(),
            Icon: DpaIndicatorRoundImages.ourProgressAnimationImages);
        case ProcessingState.Ready:
          if (!etwHostIsRunning)
            return (Tooltip: $"{DynamicProgramAnalysis} is not active. Double-click the icon to see how to fix.",
              Icon: new[] {DpaIndicatorRoundImages.ourEtwHostNotRunningImage});
          
          return (Tooltip: IssuesFound(issuesCount),
            Icon: new [] 
            {
              issuesCount > 0 ? DpaIndicatorRoundImages.ourFinsihedErrorsImage : DpaIndicatorRoundImages.ourFinsihedNoErrorsImage 
            });

        default:
          throw new ArgumentOutOfRangeException(nameof(state), state, null);
      }
    }

    /// <summary>
    /// Static text giving the installation hint for when analysis is not active; unlike the
    /// indicator tooltip, it points to the 'ETW Host Service'.
    /// </summary>
    public static string IsNotActiveText()
    {
      return $"{DynamicProgramAnalysis} is not active. Make sure the 'ETW Host Service' is installed.";
    }

    static IconId[] GetDisabledIcon()
    {
      return new[]
      {
        DpaIndicatorRoundImages.ourOffImage
      };
    }
    
    /// <summary>
    /// State-only notices always carry an issue count of 0 and the off icon.
    /// </summary>
    void NotifyState(string tooltip)
    {
      var icons = GetDisabledIcon().ToList(icon => myIconHost.Transform(icon));
      myModel.StatusBarState.Value = new StatusBarState(icons, tooltip, 0);
    }
  }
}
