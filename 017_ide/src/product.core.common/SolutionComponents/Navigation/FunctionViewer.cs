/*
 * Opens a function in the call tree of the currently active snapshot by taking that snapshot's
 * ICallTreeCommandsExecutor and asking it to navigate.
 */
using JetBrains.Common.Util.Metadata;
using JetBrains.DotTrace.DataStructures;
using JetBrains.DotTrace.DataStructures.ViewModelSharedInterfaces;
using JetBrains.ProjectModel;

namespace JetBrains.DotTrace.Ide.Core.Common.SolutionComponents.Navigation
{
    [SolutionComponent]
    public class FunctionViewer
    {
        private readonly IActiveSnapshotComponentTracker myActiveSnapshotTracker;

        public FunctionViewer(IActiveSnapshotComponentTracker componentTracker)
        {
            myActiveSnapshotTracker = componentTracker;
        }

        public void Show(FunctionUIDm fuid)
        {
            var snapshot = myActiveSnapshotTracker.Value;

            // Both missing cases throw a plain System.Exception: either there is no active
            // snapshot at all, or the active snapshot carries no call-tree executor data.
            if (snapshot == null)
                throw new System.Exception("No active snapshot");
            var commandsExecutor = snapshot.TryGetData<ICallTreeCommandsExecutor>();
            if (commandsExecutor == null)
                throw new System.Exception("No active converted snapshot");

            commandsExecutor.Navigate(fuid);
        }
    }
}
