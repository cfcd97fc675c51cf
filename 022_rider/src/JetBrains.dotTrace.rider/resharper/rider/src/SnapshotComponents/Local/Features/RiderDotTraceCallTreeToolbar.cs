/*
 * Builds the call-tree toolbar for a snapshot view. The toolbar holds back and forward navigation
 * buttons, a Backtraces toggle, and the flame graph and top methods toggles supplied by
 * RiderViewSettingsProvider. The constructor only stores its injected dependencies. CreateToolbar
 * needs a lifetime, and that lifetime bounds every binding and subscription the toggles set up.
 * The Backtraces toggle is either fixed off, or wired two ways: the panel model drives its enabled
 * and checked state, and user changes to it redirect the root stack.
 */
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Application.UI.ActionsRevised.Loader;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DotTrace.DataStructures.Snapshot;
using JetBrains.DotTrace.DataStructures.resources.DotTraceCore.ThemedIcons;
using JetBrains.DotTrace.Ide.Rider.Settings;
using JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.Features.Themed.CallTree;
using JetBrains.DotTrace.Features.Actions.Perfmon.CounterTree;
using JetBrains.DotTrace.Features.Actions.Perfmon;
using JetBrains.DotTrace.Features.SnapshotComponents.Local.Common.CallTree;
using JetBrains.DotTrace.Features.Timeline.CallTree;
using JetBrains.DotTrace.Dal.Interface.Helpers;
using JetBrains.DotTrace.Features.Actions.CallTree;
using JetBrains.DotTrace.Features.Interface.Helpers;
using JetBrains.DotTrace.Features.Themed.GlyphMeasures;
using JetBrains.DotTrace.Features.Actions.Locator;
using JetBrains.DotTrace.Ide.Rider.Helpers.Actions;

namespace JetBrains.DotTrace.Ide.Rider.SnapshotComponents.Local.Features
{
  [SnapshotComponent]
  public class RiderDotTraceCallTreeToolbar
  {
    private readonly IActionDefs myActionDefs;
    private readonly CallTreePanelModel myCallTreePanelModel;
    private readonly IRiderViewSettingsProvider myViewSettings;
    private readonly IIconHost myIconHost;

    public RiderDotTraceCallTreeToolbar(IActionDefs actionDefs, CallTreePanelModel callTreePanelModel, IRiderViewSettingsProvider viewSettings,
      IIconHost iconHost)
    {
      myActionDefs = actionDefs;
      myCallTreePanelModel = callTreePanelModel;
      myViewSettings = viewSettings;
      myIconHost = iconHost;
    }

    /// <summary>
    /// Items are added in the order shown. disableBacktracesButton is passed straight through, and
    /// RiderDotTraceIcicle passes true, so its toolbar gets a Backtraces toggle that stays off.
    /// </summary>
    public BeToolbar CreateToolbar(Lifetime lifetime, bool disableBacktracesButton = false)
    {
      var actionsToolbar = BeControls.GetEmptyGrid().InToolbar();
      
      actionsToolbar
        .AddItem(BeControls.GetActionButton(myActionDefs.GetActionId<CallTreeContextMenu>(), myActionDefs.GetActionId<CallTreeNavigateBackAction>(), ""))
        .AddItem(BeControls.GetActionButton(myActionDefs.GetActionId<CallTreeContextMenu>(), myActionDefs.GetActionId<CallTreeNavigateForwardAction>(), ""));
      actionsToolbar.AddItem(CreateBacktracesToggle(lifetime, myCallTreePanelModel, myViewSettings, disableBacktracesButton));
      actionsToolbar.AddItem(RiderViewSettingsProvider.CreateFlameGraphToggle(lifetime, myViewSettings, myIconHost));
      actionsToolbar.AddItem(RiderViewSettingsProvider.CreateTopMethodsToggle(lifetime, myViewSettings, myIconHost));
      
      return actionsToolbar;
    }

    /// <summary>
    /// The disable flag decides between a static off button and one bound to callTreePanelModel.
    /// Every binding uses the caller's lifetime.
    /// </summary>
    private BeToggleButton CreateBacktracesToggle(Lifetime lifetime, CallTreePanelModel callTreePanelModel, IRiderViewSettingsProvider riderViewSettingsProvider, bool disable = false)
    {
      var backtracesButton =
        BeControls.GetToggleButton(
          BeCreationExtensions.GetBeLabel(" Backtraces ", BeControls.GetIcon(DotTraceCoreThemedIcons.BackTraces.Id, myIconHost)), lifetime, "Backtraces");

      // No bindings are made in this branch, so the button stays disabled and unchecked whatever
      // the model later reports.
      if (disable)
      {
        backtracesButton.Enabled.Value = false;
        backtracesButton.IsChecked.Value = false;
      }
      else
      {
        // The button is enabled only while the model has backtraces and the flame graph is hidden.
        // For example, HasBacktraces true with ShowFlameGraph true gives Enabled false.
        callTreePanelModel.HasBacktraces.And(riderViewSettingsProvider.ShowFlameGraph.Invert()).BindToRd(lifetime, backtracesButton.Enabled);
        // The checked state mirrors the root stack's backtrace mode.
        callTreePanelModel.RootStack.IsBacktrace.BindToRd(lifetime, backtracesButton.IsChecked);
        // Every change to the checked value, whether from a click or from the binding above, calls
        // ChangeDirection with the new value.
        backtracesButton.IsChecked.Change.Advise(lifetime, v =>
        {
          callTreePanelModel.RootStack.ChangeDirection(v);
        });
      }

      return backtracesButton;
    }
  }
}
