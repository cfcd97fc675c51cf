/*
 * Registers six dotTrace action groups with the Rider action group host when the solution
 * component is created. These are the call-tree context menu, the snapshot-list groups, the
 * controller snapshot-list menu, the disk management menu and the icicle group. All of the work
 * happens in the constructor, and the class keeps no fields.
 */
using JetBrains.Application.UI.ActionsRevised.Loader;
using JetBrains.DotTrace.Features.Actions.CallTree;
using JetBrains.DotTrace.Ide.Rider.Actions;
using JetBrains.DotTrace.Ide.Rider.Helpers.Actions;
using JetBrains.IDE.UI;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features.Actions;
using JetBrains.DotTrace.Features.Actions.Icicle;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local
{
  [SolutionComponent]
  public class RiderDotTraceActionsSender
  {
    public RiderDotTraceActionsSender(IActionDefs actionDefs, RiderActionGroupHost riderActionGroupHost,
      IconHostBase iconHostBase)
    {
      // One transformer instance is passed to every SendGroupId call, so its key-combination
      // overrides apply to each group in the same way.
      var transformer = new DotTraceTransformer(iconHostBase, actionDefs);

      riderActionGroupHost.SendGroupId(actionDefs.GetActionId<CallTreeContextMenu>(), transformer);
      riderActionGroupHost.SendGroupId(actionDefs.GetActionId<RiderSnapshotListContextMenu>(), transformer);
      riderActionGroupHost.SendGroupId(actionDefs.GetActionId<RiderSnapshotListOpenFromDialog>(), transformer);
      riderActionGroupHost.SendGroupId(actionDefs.GetActionId<RiderControllerSnapshotListContextMenu>(), transformer);
      riderActionGroupHost.SendGroupId(actionDefs.GetActionId<RiderDiskManagementContextMenu>(), transformer);
      riderActionGroupHost.SendGroupId(actionDefs.GetActionId<IcicleActionGroup>(), transformer);
    }
  }
}
