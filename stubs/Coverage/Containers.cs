// Stand-in for the coverage workspace's container builder (JetBrains.velriRo.Workspace.ContainersFactory): the container
// of a workspace holds the plug-in classes marked with the workspace attribute, that of a snapshot those marked with the
// snapshot attribute, each over its parent's container and with the context objects it is given (and their values).
using System;
using System.Linq;
using JetBrains.Application.Components;
using JetBrains.Application.Environment;
using JetBrains.Lifetimes;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.Shared.TypedContext;

namespace JetBrains.velriRo.Workspace.ContainersFactory
{
  public abstract class ShellBasedWorkspaceContainersFactoryBase<TWorkspaceComponentAttribute, TSnapshotComponentAttribute>
    where TWorkspaceComponentAttribute : Attribute where TSnapshotComponentAttribute : Attribute
  {
    private readonly ShellPartCatalogSet myPartsCatalogSet;

    protected ShellBasedWorkspaceContainersFactoryBase(ShellPartCatalogSet partsCatalogSet) { myPartsCatalogSet = partsCatalogSet; }

    public ILightContainer CreateWorkspaceContainer(Lifetime lifetime, ILightContainer parentContainer, params object[] contextComponents) =>
      Create(lifetime, "Workspace", typeof(TWorkspaceComponentAttribute), ((LightContainer) parentContainer).Container, contextComponents);

    public ILightContainer CreateSnapshotContainer(Lifetime lifetime, ILightContainer parentContainer, params object[] contextComponents) =>
      Create(lifetime, "Snapshot", typeof(TSnapshotComponentAttribute), ((LightContainer) parentContainer).Container, contextComponents);

    protected ILightContainer Create(Lifetime lifetime, string id, Type attributeType, ComponentContainer parent, object[] contextComponents)
    {
      var container = new ComponentContainer(lifetime, id, parent, myPartsCatalogSet.TypesWith(attributeType), myPartsCatalogSet.OnCreated);
      // a typed context's values are components too
      foreach (var component in contextComponents.Where(c => c != null)
                 .SelectMany(c => c is TypedContext context ? context.Values.Prepend(c) : new[] { c }))
        container.Register(component);
      var lightContainer = new LightContainer(container);
      container.Register(lightContainer);
      container.Compose();
      return lightContainer;
    }
  }
}
