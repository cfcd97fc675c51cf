/*
 * Solution component that creates group id generators for runs and hides
 * NullGroupIdGeneratorFactory from the component container. TryCreate returns null when the run
 * has no elements.
 */
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Common.UnitTesting.HostController.StrategyBasedControlKindProviders.VanillaMSTestV1;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework.Launch;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.HostProvider.StrategyBasedControlKindProviders.VanillaMSTestV1
{
  [SolutionComponent]
  internal class VelriRoGroupIdGeneratorFactory : IGroupIdGeneratorFactory, IHideImplementation<NullGroupIdGeneratorFactory>
  {
    public IGroupIdGenerator TryCreate([NotNull] IUnitTestRun run) => VelriRoGroupIdGenerator.CreateFromRun(run);
  }
}
