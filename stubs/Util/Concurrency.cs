// Stand-in for JetBrains.Util.Concurrency.JetThreadApartment and JetBrains.Util.Internal.Memory: the apartment of the
// current thread, and raw memory copies.
using System.Runtime.InteropServices;
using System.Threading;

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

namespace JetBrains.Util.Internal
{
  public static unsafe class Memory
  {
    public static void CopyMemory(byte* source, byte* destination, int count) => System.Buffer.MemoryCopy(source, destination, count, count);
  }
}
