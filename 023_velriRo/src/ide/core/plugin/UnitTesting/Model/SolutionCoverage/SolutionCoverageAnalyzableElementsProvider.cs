/*
 * Decides which unit test elements count for solution coverage: a test that is runnable on its own
 * and has no runnable child. Both public methods hold the shell read lock and then the UT read
 * lock while they walk elements, parents and children.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  internal class SolutionCoverageAnalyzableElementsProvider : ISolutionCoverageAnalyzableElementsProvider
  {
    [NotNull] private readonly IShellLocks myShellLocks;

    public SolutionCoverageAnalyzableElementsProvider([NotNull] IShellLocks shellLocks)
    {
      myShellLocks = shellLocks;
    }

    /// <summary>
    /// An element qualifies only if it is itself runnable and none of its children are, so a test
    /// whose child cases can run is left out in favour of those children.
    /// </summary>
    public bool IsAnalyzableElement([NotNull] IUnitTestElement element)
    {
      using (myShellLocks.UsingReadLock())
      using (UT.ReadLock())
        return IsRunnableElement(element) && !ElementHasRunnableChildren(element);
    }

    [NotNull]
    public IReadOnlyCollection<UnitTestPersistentElementId> GetAnalyzableElementIds(
      [NotNull] IEnumerable<IUnitTestElement> elements)
    {
      var result = new JetHashSet<UnitTestPersistentElementId>();
      using (myShellLocks.UsingReadLock())
      using (UT.ReadLock())
      {
        foreach (var element in elements)
        {
          // Non-test kinds are skipped, and so is any test with runnable children, because its
          // leaves are expected among the input.
          if (!element.IsOfKind(UnitTestElementKind.Test))
            continue;
          
          if (ElementHasRunnableChildren(element))
            continue;

          // A test case flagged as not runnable standalone is replaced by its parent's id, and the
          // hash set keeps one id when several such cases share a parent.
          result.Add(IsRunnableElement(element) ? element.Id.ToPersistent() : element.Parent.Id.ToPersistent());
        }
      }

      return result.ToList();
    }
    
    private static bool ElementHasRunnableChildren(IUnitTestElement element) => element.Children.Any(IsRunnableElement);

    private static bool IsRunnableElement(IUnitTestElement element)
    {
      // A test counts as runnable unless it is an ITestCase marked IsNotRunnableStandalone.
      return element.IsOfKind(UnitTestElementKind.Test) && !(element is ITestCase tc && tc.IsNotRunnableStandalone);
    }
  }
}
