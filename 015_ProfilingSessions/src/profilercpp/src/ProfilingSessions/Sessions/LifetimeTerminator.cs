/*
 * Chains an outer LifetimeDefinition to the profiler lifetime handed to BeforeProfilingStarted.
 * When that lifetime ends, the outer one is terminated through ExecuteOrQueue on the given
 * threading, not directly inside the termination callback.
 */
using JetBrains.Application.Threading;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Profile;
using JetBrains.ProfilingInstance;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class LifetimeTerminator : ICustomProfilingViewer
  {
    private readonly LifetimeDefinition myLifetimeDef;
    private readonly IThreading myThreading;

    public LifetimeTerminator(LifetimeDefinition lifetimeDef, IThreading threading)
    {
      myLifetimeDef = lifetimeDef;
      myThreading = threading;
    }

    public void BeforeProfilingStarted(Lifetime profilerLifetime, IHostProfileSubscription hostProfileSubscription)
    {
      profilerLifetime.OnTermination(() => myThreading.ExecuteOrQueue("LifetimeTerminator.Terminate", () => myLifetimeDef.Terminate()));
    }
  }
}
