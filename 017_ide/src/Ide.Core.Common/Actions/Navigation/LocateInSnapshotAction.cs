/*
 * Adds a text-editor-scoped context navigation action, "Show in Performance Snapshot", inserted
 * last in the context navigate/open-in group, with the lookup supplied by
 * NavigateToSnapshotProvider through the generic base class.
 */
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.DotTrace.Ide.Core.Common.ShellComponents.Navigation;
using JetBrains.ReSharper.Feature.Services.Menu;
using JetBrains.ReSharper.Feature.Services.Navigation.ContextNavigation;
using JetBrains.Application.Shortcuts.ShortcutManager;

namespace JetBrains.DotTrace.Ide.Core.Common.Actions.Navigation
{
    [Action(Title, Id = 9950, ShortcutScope = ShortcutScope.TextEditor)]
    public class LocateInSnapshotAction : ContextNavigationActionBase<NavigateToSnapshotProvider>, IInsertLast<ContextNavigateOpenInGroup>
    {
        /// <summary>
        /// Must be a constant because attribute arguments must be compile-time constants, and the
        /// Action attribute above uses it as the title.
        /// </summary>
        public const string Title = "Show in Performance Snapshot";
    }
}
