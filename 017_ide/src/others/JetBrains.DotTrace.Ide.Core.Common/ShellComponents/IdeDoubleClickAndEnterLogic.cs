/*
 * Handles the double-click and Enter action in call-tree views as navigation to source code. The
 * constructor maps the active snapshot's component container to a small Snapshot record holding
 * its code-navigation service, and a sink keeps the latest record for the component's lifetime.
 * Available and Execute both read that sink, so they act on whichever snapshot is active when they
 * are called.
 */
namespace JetBrains.DotTrace.Ide.Core.Common.ShellComponents
{
  using System.Diagnostics.CodeAnalysis;

  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.Application.Components;
  using JetBrains.Application.DataContext;
  using JetBrains.Application.UI.Controls.JetPopupMenu;
  using JetBrains.Common.Util.DataPipes;
  using JetBrains.DotTrace.DataStructures.CallTree.Actions;
  using JetBrains.DotTrace.DataStructures.Navigation;
  using JetBrains.DotTrace.DataStructures.ViewModelSharedInterfaces;
  using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;
  using JetBrains.Lifetimes;
  using NotNullAttribute = JetBrains.Annotations.NotNullAttribute;

  [ShellComponent]
  public class IdeDoubleClickAndEnterLogic : IDoubleClickAndEnterLogic
  {
    private readonly JetPopupMenus myPopupMenus;

    [NotNull]
    private readonly IDataSink<Snapshot> myCurrentSnapshot;

    public IdeDoubleClickAndEnterLogic(
      Lifetime lifetime,
      JetPopupMenus popupMenus,
      IActiveSnapshotComponentTracker activeSnapshotComponentTracker)
    {
      this.myPopupMenus = popupMenus;
      this.myCurrentSnapshot = activeSnapshotComponentTracker.Provider
        .TransformSafe(c => new Snapshot
        {
          NavigateToCode = c.TryGetComponent<INavigateToCode>()
        }).ToSink(lifetime);
    }

    public bool ShowActionInMenu => true;

    [NotNull]
    public virtual string GetActionText([NotNull] CurrentSelection selection)
    {
      return "Navigate to Code";
    }

    public bool Available(
      [NotNull] CurrentSelection selection,
      [NotNull] ICallTreeCommandsExecutor commandExecutor,
      bool relativeToSelection)
    {
      // Needs a selected node and a navigation service that reports it can navigate to that id. A
      // null snapshot or a null service gives false through the null-conditional chain.
      return selection.SelectedUid.HasValue && this.myCurrentSnapshot.Value?.NavigateToCode?.CanNavigate(selection.SelectedUid.Value) == true;
    }

    public void Execute([NotNull] IDataContext context)
    {
      // With no active snapshot there is nothing to do, and no message is shown.
      if (this.myCurrentSnapshot.Value == null)
      {
        return;
      }

      // A snapshot without a navigation service shows an unavailability message instead of doing
      // nothing.
      if (this.myCurrentSnapshot.Value.NavigateToCode == null)
      {
        NavigationMessages.ShowResharperUnavailable(this.myPopupMenus);
        return;
      }

      var callTreeSelection = context.GetCurrentCallTreeSelection();
      if (callTreeSelection.SelectedUid.HasValue)
      {
        this.myCurrentSnapshot.Value.NavigateToCode.Navigate(callTreeSelection.SelectedUid.Value, false);
      }
    }

    private class Snapshot
    {
      [CanBeNull]
      public INavigateToCode NavigateToCode;
    }
  }
}
