/*
 * Defines three continuous-testing modes, with ids 1 to 3: run all tests, run new and outdated
 * tests, and cover new and outdated tests.
 */
using JetBrains.ReSharper.UnitTestFramework.ContinuousTesting;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting
{
  public static class VelriRoContinuousTestingModes
  {
    /// <summary>
    /// These fields are static but not readonly, so any code can reassign them.
    /// </summary>
    public static ContinuousTestingMode RunAll = ContinuousTestingMode.CreateContinuousTestingMode(1, "Run All Tests");
    public static ContinuousTestingMode RunNewAndOutdated = ContinuousTestingMode.CreateContinuousTestingMode(2, "Run New and Outdated Tests");
    public static ContinuousTestingMode CoverNewAndOutdated = ContinuousTestingMode.CreateContinuousTestingMode(3, "Cover New and Outdated Tests");
  }
}
