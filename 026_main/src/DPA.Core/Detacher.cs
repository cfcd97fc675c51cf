/*
 * Creates a named manual-reset event whose name is built from the streaming storage file handle,
 * so another party can open it by EventName, and sets it when Detach is called. Any exception
 * during creation goes to the logger, and when no event is held Detach does nothing. The event is
 * disposed when the scope lifetime ends.
 */
using DPA.Plugin.Interfaces;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Implementation
{
  [UsedImplicitly]
  public class Detacher : IDetacher
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<Detacher>();

    private readonly Lifetime myScopeLifetime;
    [NotNull] public string EventName { get; }
    [CanBeNull] private readonly System.Threading.EventWaitHandle myEvent;

    public Detacher(Lifetime scopeLifetime, IStreamingStorage streamingStorage)
    {
      myScopeLifetime = scopeLifetime;
      var id = streamingStorage.StorageFileHandle.DangerousGetHandle().ToString();
      EventName = $"dpa.detach.{id}";
      myEvent = ourLogger.Catch(() =>
      {
        var waitHandle = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, EventName);
        scopeLifetime.OnTermination(waitHandle);
        return waitHandle;
      });
      ourLogger.Verbose("{0}: `{1}`", nameof(EventName), EventName);
    }

    private bool? SignalDetach()
    {
      return myEvent?.Set();
    }

    public void Detach()
    {
      SignalDetach();
    }
  }
}
