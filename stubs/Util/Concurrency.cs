// Stand-in for JetBrains.Util.Concurrency.JetThreadApartment, JetBrains.Util.Threading and JetBrains.Util.Internal.Memory:
// the apartment of the current thread, a wait handle awaited as a task, and raw memory copies.
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace JetBrains.Util.Concurrency
{
  public static class JetThreadApartment
  {
    /// <summary>Makes the current thread a single-threaded apartment where the system has apartments (Windows; Mono
    /// refuses to change a running thread's state).</summary>
    public static void STAThread()
    {
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) Thread.CurrentThread.TrySetApartmentState(ApartmentState.STA);
    }
  }
}

namespace JetBrains.Util.Threading
{
  public static class WaitHandleEx
  {
    /// <summary>Completes when the handle is signaled; canceled with the token.</summary>
    public static Task ToTask(this WaitHandle handle, CancellationToken cancellationToken = default)
    {
      var completion = new TaskCompletionSource<bool>();
      var registration = ThreadPool.RegisterWaitForSingleObject(handle, (_, __) => completion.TrySetResult(true), null, Timeout.Infinite, true);
      cancellationToken.Register(() =>
      {
        registration.Unregister(null);
        completion.TrySetCanceled();
      });
      return completion.Task;
    }
  }
}

namespace JetBrains.Util.Internal
{
  public static unsafe class Memory
  {
    public static void CopyMemory(byte* source, byte* destination, int count) => System.Buffer.MemoryCopy(source, destination, count, count);
  }
}
