/*
 * Creates the profiling session a host controller uses, bound to a launch lifetime.
 */
using JetBrains.Lifetimes;

namespace JetBrains.dotTrace.Ide.Core.UnitTesting.Core.UnitTestRunner;

public interface IUnitTestSessionLauncher
{
  public UnitTestProfileSession StartNewSession(Lifetime launchLifetime);
}
