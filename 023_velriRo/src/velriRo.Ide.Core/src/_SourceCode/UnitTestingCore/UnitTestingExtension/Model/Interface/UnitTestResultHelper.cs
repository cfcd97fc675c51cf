using JetBrains.Annotations;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Session;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface
{
  public static class UnitTestResultHelper
  {
    /// <summary>
    /// Dirty status is defined as any of the statuses specified in the tiled method.
    /// </summary>
    /// <seealso cref="UnitTestStatusExtensions"/>
    public static bool IsDirtyTest(
      [NotNull] this IUnitTestElement element,
      [NotNull] IUnitTestSession session,
      [NotNull] IUnitTestResultManager unitTestResultManager)
    {
      // The result is looked up for the given session, so the same element can be dirty in one
      // session and clean in another.
      var testResult = unitTestResultManager.GetResult(element, session);
      return IsDirtyTest(testResult);
    }

    /// <summary>
    /// Dirty status is defined as any of the statuses specified in the tiled method.
    /// </summary>
    /// <seealso cref="UnitTestStatusExtensions"/>
    public static bool IsDirtyTest([NotNull] this UnitTestResult testResult)
    {
      // Outdated tests even have Status = Passed; override the status
      if (testResult.Outdated)
        return true;

      // Any status not listed below, such as Passed or Failed, counts as clean unless the result
      // is outdated.
      var unitTestStatus = testResult.Status.GetCurrentStatus();
      return unitTestStatus == UnitTestStatus.Unknown ||
             unitTestStatus == UnitTestStatus.Inconclusive ||
             unitTestStatus == UnitTestStatus.Aborted ||
             unitTestStatus == UnitTestStatus.Pending ||
             unitTestStatus == UnitTestStatus.Running;
    }
  }
}
