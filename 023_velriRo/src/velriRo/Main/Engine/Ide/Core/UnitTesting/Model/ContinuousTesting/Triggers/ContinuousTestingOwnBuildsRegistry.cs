/*
 * Records the request ids of builds that continuous testing started, so build listeners can tell
 * them apart from other builds. Each id stays registered only while its request's lifetime is
 * alive, and every access to the set goes through a lock.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.Triggers
{
  [SolutionComponent]
  internal class ContinuousTestingOwnBuildsRegistry : IContinuousTestingOwnBuildsRegistry
  {
    private readonly ISet<Guid> myOwnBuilds = new JetHashSet<Guid>();

    public void RegisterBuild([NotNull] SolutionBuilderRequest solutionBuilderRequest)
    {
      lock (myOwnBuilds)
        myOwnBuilds.Add(solutionBuilderRequest.RequestId);

      // Removal on termination keeps only live requests in the set, so an id is recognized only
      // between registration and the end of its request's lifetime.
      solutionBuilderRequest.Lifetime.OnTermination(() =>
      {
        lock (myOwnBuilds)
          myOwnBuilds.Remove(solutionBuilderRequest.RequestId);
      });
    }

    public bool IsOwnBuild([NotNull] SolutionBuilderRequest solutionBuilderRequest)
    {
      lock (myOwnBuilds)
        return myOwnBuilds.Contains(solutionBuilderRequest.RequestId);
    }
  }
}
