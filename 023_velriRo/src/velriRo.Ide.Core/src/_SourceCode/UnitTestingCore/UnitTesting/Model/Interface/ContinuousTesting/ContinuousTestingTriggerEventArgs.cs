/*
 * Event data for a continuous-testing trigger, recording whether a build is needed before the
 * tests run.
 */
using System;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting
{
  public class ContinuousTestingTriggerEventArgs : EventArgs
  {
    public ContinuousTestingTriggerEventArgs(bool buildNeeded)
    {
      BuildNeeded = buildNeeded;
    }

    public bool BuildNeeded { get; }
  }
}
