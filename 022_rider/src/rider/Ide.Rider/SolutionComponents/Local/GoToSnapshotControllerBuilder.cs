/*
 * Registers a per-solution builder for the go-to-snapshot popup controller. Create passes the
 * popup lifetime, together with the stored component container and shell locks, to
 * GoToSnapshotMethodControllerBuilder.
 */
using JetBrains.Application.Components;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Controls.GotoByName;
using JetBrains.DotTrace.Features.Goto;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features.Goto;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local
{
    [SolutionComponent]
    public class GoToSnapshotControllerBuilder :GoToSnapshotControllerBuilderStub
    {
        private readonly IComponentContainer myContainer;
        private readonly IShellLocks myLocks;

        public GoToSnapshotControllerBuilder(IComponentContainer container, IShellLocks locks)
        {
            myContainer = container;
            myLocks = locks;
        }

        /// <summary>
        /// Each call builds a new controller bound to the lifetime of that popup.
        /// </summary>
        public override GotoByNameController Create(Lifetime popupLifetime) => 
            GoToSnapshotMethodControllerBuilder.Create(popupLifetime, myContainer, myLocks);
    }
}
