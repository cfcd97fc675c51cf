/*
 * Shell-wide registry of solution structure consumers. Each consumer is kept in a lifetime-bound
 * collection and drops out when the lifetime given at registration ends. Consumers lets
 * subscribers see both current and later entries.
 */
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;

namespace JetBrains.velriRo.Ide.Core.SolutionBasedCoverageTree.Model
{
  [ShellComponent]
  internal class SolutionStructureConsumersRegistry : ISolutionStructureConsumersRegistry
  {
    private readonly CollectionEvents<ISolutionStructureConsumer> myConsumers;

    public SolutionStructureConsumersRegistry(Lifetime lifetime)
    {
      myConsumers = new CollectionEvents<ISolutionStructureConsumer>(lifetime, "SolutionStructureConsumersRegistry.Consumers");
    }

    public void RegisterConsumer(Lifetime lifetime, ISolutionStructureConsumer consumer)
    {
      myConsumers.Add(lifetime, consumer);
    }

    public IViewable<ISolutionStructureConsumer> Consumers => myConsumers;
  }
}
