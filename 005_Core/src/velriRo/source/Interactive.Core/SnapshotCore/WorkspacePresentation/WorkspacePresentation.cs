/*
 * Builds two layers of component containers over a workspace. The workspace-level container is
 * built once in the constructor. The snapshot-level container is rebuilt every time the
 * workspace's snapshot container gets a new value. Component lookups try the current snapshot
 * container first and fall back to the workspace container. The current snapshot container is held
 * in a property that flows into a provider given to the workspace container, so workspace-level
 * components can follow snapshot changes. Each rebuild ends the previous snapshot container's
 * lifetime before the next container is created.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.Presenters.Interface;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.Shared.TypedContext;
using JetBrains.velriRo.Workspace;
using JetBrains.Lifetimes;

namespace JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation
{
    internal class WorkspacePresentation : IWorkspacePresentation
    {
        [NotNull]
        private readonly Lifetime myLifetime;

        [NotNull]
        private readonly IPresentationContainersFactory myPresentationContainersFactory;

        [NotNull]
        private readonly ILightContainer myWorkspaceContainer;

        /// <summary>
        /// Null whenever the workspace has no snapshot container, and lookups then go straight to
        /// the workspace container.
        /// </summary>
        [NotNull]
        private readonly Property<ILightContainer> mySnapshotPresentationContainer;

        /// <summary>
        /// Lifetime of the current snapshot container only. It is replaced on every snapshot change
        /// and stays null until the first change arrives.
        /// </summary>
        private LifetimeDefinition mySnapshotPresentationContainerLifetimeDef;

        public WorkspacePresentation([NotNull] Lifetime lifetime, [NotNull] IWorkspace workspace,
            [NotNull] IPresentationContainersFactory presentationContainersFactory,
            [NotNull] IEnumerable<object> contextComponents)
        {
            myLifetime = lifetime;
            myPresentationContainersFactory = presentationContainersFactory ?? throw new ArgumentNullException(nameof(presentationContainersFactory));

            mySnapshotPresentationContainer = new Property<ILightContainer>(lifetime, "WorkspacePresentation.SnapshotContainer");
            var snapshotPresentationProvider = new SnapshotPresentationProvider(lifetime);
            // From here on, the provider's property mirrors this one for the whole presentation
            // lifetime.
            mySnapshotPresentationContainer.FlowInto(lifetime, snapshotPresentationProvider.SnapshotPresentationContainer);

            var workspacePresentationContext = new WorkspacePresentationContext();
            // Each context component is stored in a single context object, which also reaches
            // every snapshot container, because the snapshot container is given the
            // IWorkspacePresentationContext resolved from the workspace container.
            foreach (var contextComponent in contextComponents)
            {
                workspacePresentationContext.AddValue(contextComponent);
            }

            myWorkspaceContainer = presentationContainersFactory.CreateWorkspaceContainer(
                lifetime, workspace.WorkspaceContainer,
                workspacePresentationContext, snapshotPresentationProvider);

            // Every new snapshot container value, null included, triggers a rebuild of the
            // snapshot presentation container.
            workspace.SnapshotContainer.Change.Advise_HasNew(lifetime,
                args => { UpdateSnapshotPresentationContainer(args.New); });
        }

        /// <summary>
        /// Same lookup as TryGetComponent, but a missing component throws an ApplicationException
        /// that names the type.
        /// </summary>
        public T GetComponent<T>() where T : class
        {
            var component = TryGetComponent<T>();
            if (component == null)
            {
                throw new ApplicationException("Component '" + typeof(T).Name + "' not found");
            }

            return component;
        }

        public T TryGetComponent<T>() where T : class
        {
            // Snapshot components take precedence. For example, if both layers provide T, the
            // snapshot's instance is returned, and if there is no snapshot or it lacks T, the
            // workspace container answers.
            return mySnapshotPresentationContainer.Value?.TryGetComponent<T>()
                ?? myWorkspaceContainer.TryGetComponent<T>();
        }

        private void UpdateSnapshotPresentationContainer([CanBeNull] ILightContainer snapshotContainer)
        {
            // The old snapshot container is torn down before its replacement is built, so the two
            // never live at the same time. On the first call there is nothing to terminate.
            mySnapshotPresentationContainerLifetimeDef?.Terminate();
            // The new definition is nested under the presentation lifetime, so ending the
            // presentation also ends the current snapshot container. A definition is created even
            // when the new snapshot container is null.
            mySnapshotPresentationContainerLifetimeDef = Lifetime.Define(myLifetime);

            if (snapshotContainer == null)
            {
                mySnapshotPresentationContainer.Value = null;
            }
            else
            {
                mySnapshotPresentationContainer.Value = myPresentationContainersFactory.CreateSnapshotContainer(
                    mySnapshotPresentationContainerLifetimeDef.Lifetime, snapshotContainer,
                    myWorkspaceContainer.GetComponent<IWorkspacePresentationContext>());
            }
        }

        /// <summary>
        /// Gives the workspace container read access to the current snapshot presentation container
        /// through a property that the outer class keeps in sync.
        /// </summary>
        private class SnapshotPresentationProvider : ISnapshotPresentationProvider
        {
            public SnapshotPresentationProvider([NotNull] Lifetime lifetime)
            {
                SnapshotPresentationContainer = new Property<ILightContainer>(lifetime,
                    "SnapshotPresentationProvider.SnapshotPresentationContainer");
            }

            [NotNull]
            public IProperty<ILightContainer> SnapshotPresentationContainer { get; }
        }
    }
}
