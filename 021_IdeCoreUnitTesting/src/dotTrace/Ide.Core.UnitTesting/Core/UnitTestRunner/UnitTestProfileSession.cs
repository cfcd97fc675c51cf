/*
 * Wraps the delegate that actually starts profiling for a configuration. StartProfiling only
 * forwards to it, and the host controller treats a null result as a cancellation.
 */
#nullable enable
using System;
using JetBrains.Annotations;
using JetBrains.Profiler.Configuration;
using JetBrains.ProfilingInstance;

namespace JetBrains.dotTrace.Ide.Core.UnitTesting.Core.UnitTestRunner;

public class UnitTestProfileSession
{
  public UnitTestProfileSession(Func<ProfileConfiguration, IMeasureProfilingInstance?> runner)
  {
    myRunner = runner;
  }

  [CanBeNull]
  public IMeasureProfilingInstance StartProfiling(ProfileConfiguration configuration)
  {
    return myRunner(configuration);
  }

  private readonly Func<ProfileConfiguration, IMeasureProfilingInstance?> myRunner;
}
