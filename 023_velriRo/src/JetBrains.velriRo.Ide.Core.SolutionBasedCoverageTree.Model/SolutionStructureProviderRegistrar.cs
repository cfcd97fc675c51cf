/*
 * For each solution, passes the solution's structure provider to every registered consumer,
 * including ones added later. Each consumer gets a lifetime that ends when it leaves the registry
 * or the solution component's lifetime ends.
 */
using JetBrains.ProjectModel;
using JetBrains.Lifetimes;
using JetBrains.velriRo.Ide.Core.SolutionInfrastructure.Model.Interface;

namespace JetBrains.velriRo.Ide.Core.SolutionBasedCoverageTree.Model
{
  [SolutionComponent]
  internal class SolutionStructureProviderRegistrar
  {
    public SolutionStructureProviderRegistrar(
      Lifetime lifetime,
      ISolutionStructureProvider provider,
      ISolutionStructureConsumersRegistry consumersRegistry)
    {
      consumersRegistry.Consumers.View(lifetime, (lt, consumer) =>
        consumer.SetSolutionStructureProvider(lt, provider));
    }
  }
}
