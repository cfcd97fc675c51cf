/*
 * Counts nested suspensions of continuous-testing triggers under a lock. Triggers stay suspended
 * until every Suspend has been matched by a Resume.
 */
using System;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.ProjectModel;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.Triggers
{
  [SolutionComponent]
  internal class ContinuousTestingTriggerSuspender : IContinuousTestingTriggerSuspender
  {
    private readonly object mySuspendCounterAccess = new object();
    private int mySuspendCounter;

    public void Suspend()
    {
      lock (mySuspendCounterAccess)
      {
        mySuspendCounter++;
      }
    }

    public void Resume()
    {
      lock (mySuspendCounterAccess)
      {
        // Example: after two calls to Suspend and one to Resume, the counter is 1 and IsSuspended
        // is still true. A Resume at 0 throws instead of making the counter negative.
        if (mySuspendCounter == 0)
          throw new ApplicationException("Trigger is not suspended");

        mySuspendCounter--;
      }
    }

    public bool IsSuspended()
    {
      lock (mySuspendCounterAccess)
      {
        return mySuspendCounter > 0;
      }
    }
  }
}
