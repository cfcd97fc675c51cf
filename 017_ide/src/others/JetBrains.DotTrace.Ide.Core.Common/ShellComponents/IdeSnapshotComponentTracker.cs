/*
 * Tracks the component container of the active snapshot through a proxy whose source can be
 * swapped. Provider maps each build result to its container, and a sink bound to the lifetime
 * keeps the latest container so Value can be read synchronously. SetNull points the proxy at a
 * constant error result. The constructor calls it before creating the sink, so the sink starts
 * from that error state.
 */
namespace JetBrains.DotTrace.Ide.Core.Common.ShellComponents
{
  using JetBrains.Application;
  using JetBrains.Application.BuildScript.Application.Zones;
  using JetBrains.Application.Components;
  using JetBrains.Application.Threading;
  using JetBrains.Common.Util.DataPipes;
  using JetBrains.DotTrace.DataStructures.Zones;
  using JetBrains.DotTrace.DataStructures.ViewModelSharedInterfaces;
  using JetBrains.DotTrace.Features.Remoting.Interfaces;
  using JetBrains.Lifetimes;
  using JetBrains.Profiler.ProfilingSessions;
  using JetBrains.ProjectModel;

  [ShellComponent]
  public class IdeSnapshotComponentTracker : IActiveSnapshotComponentTracker
  {
    readonly IDataSink<IComponentContainer> mySink;
    readonly IDataProxy<ContainerBuildResult> myActiveSnapshotComponentContainer = DataProviders.CreateProxy<ContainerBuildResult>();

    public IdeSnapshotComponentTracker(Lifetime lifetime)
    {
      SetNull();
      mySink = Provider.ToSink(lifetime);
    }

    public IDataProvider<IComponentContainer> Provider => myActiveSnapshotComponentContainer.Transform(t => t.GetContainerSafe());

    public IComponentContainer Value => mySink.Value;

    public void SetContainer(IDataProvider<ContainerBuildResult> source)
    {
      myActiveSnapshotComponentContainer.Source = source;
    }

    public void SetNull()
    {
      SetContainer(DataProviders.CreateConst(ContainerBuildResult.Error(ContainerResult.ExceptionOccurred)));
    }
  }
}
