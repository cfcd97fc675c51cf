/*
 * Turns test-case names into group identifiers for a single test run. CreateFromRun captures the
 * project id, provider id and target framework of the run's first non-null element.
 * GenerateGroupId then combines each name with those three values into a persistent element id
 * string. Anything that has no group falls under the fixed "Auxiliary" id.
 */
using JetBrains.Annotations;
using JetBrains.Common.UnitTesting.HostController.StrategyBasedControlKindProviders.VanillaMSTestV1;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.HostProvider.StrategyBasedControlKindProviders.VanillaMSTestV1
{
  public class VelriRoGroupIdGenerator : IGroupIdGenerator
  {
    private const string AuxiliaryGroupName = "Auxiliary";

    [NotNull] private readonly string myProjectId;

    [NotNull] private readonly string myProviderId;

    [NotNull] private readonly TargetFrameworkId myTargetFrameworkId;

    /// <summary>
    /// Private, so an instance can only be created through CreateFromRun.
    /// </summary>
    private VelriRoGroupIdGenerator(
      [NotNull] string projectId,
      [NotNull] string providerId,
      [NotNull] TargetFrameworkId targetFrameworkId)
    {
      myProjectId = projectId;
      myProviderId = providerId;
      myTargetFrameworkId = targetFrameworkId;
    }

    public string GenerateGroupId(string testCaseFqn)
    {
      // A null name yields a null group id rather than an id built from null.
      if (testCaseFqn == null)
        return null;

      return new UnitTestPersistentElementId(
        testCaseFqn,
        myProjectId,
        myTargetFrameworkId.UniqueString,
        myProviderId).ToString();
    }

    public string DefaultGroupId => AuxiliaryGroupName;

    [CanBeNull]
    public static VelriRoGroupIdGenerator CreateFromRun([NotNull] IUnitTestRun run)
    {
      // Only the first non-null element is examined, so its project, provider and framework apply
      // to every name this generator handles. A run with no non-null elements gives null.
      var firstElement = run.Elements.FirstNotNull();
      if (firstElement == null)
        return null;

      var projectId = firstElement.Id.ProjectId;
      var providerId = firstElement.Id.ProviderId;
      var targetFrameworkId = firstElement.Id.TargetFrameworkId;

      return new VelriRoGroupIdGenerator(projectId, providerId, targetFrameworkId);
    }
  }
}
