// Stand-in for JetBrains.Util.Concurrency.JetThreadApartment, JetBrains.Util.Threading, JetBrains.Util.Internal.Memory and
// JetBrains.Util's timers: the apartment of the current thread, a wait handle awaited as a task, raw memory copies, a timer
// kept for a lifetime, two-part versions, and a task completion source cancelled with its lifetime.
using System;
using JetBrains.Lifetimes;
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

namespace JetBrains.Util.Concurrency.Threading.Tasks
{
  /// <summary>A task completion source whose task is cancelled when the lifetime ends before it completes.</summary>
  public sealed class LifetimedTaskCompletionSource<T> : TaskCompletionSource<T>
  {
    public LifetimedTaskCompletionSource(Lifetime lifetime) : base(TaskCreationOptions.RunContinuationsAsynchronously) =>
      lifetime.OnTermination(() => TrySetCanceled());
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

namespace JetBrains.Util
{
  /// <summary>A timer that runs its action at each interval, from its start until its lifetime ends.</summary>
  public sealed class LifetimedTimer
  {
    private readonly Lifetime myLifetime;
    private readonly TimeSpan myInterval;
    private readonly Action myAction;

    internal LifetimedTimer(Lifetime lifetime, TimeSpan interval, Action action)
    {
      myLifetime = lifetime;
      myInterval = interval;
      myAction = action;
    }

    public void Start()
    {
      var timer = new System.Threading.Timer(_ =>
      {
        if (myLifetime.IsAlive) JetBrains.Util.Logging.Logger.Catch(myAction);
      }, null, myInterval, myInterval);
      myLifetime.OnTermination(timer.Dispose);
    }
  }

  public static class TimerUtil
  {
    public static LifetimedTimer CreateTimer(Lifetime lifetime, TimeSpan interval, Action action) => new LifetimedTimer(lifetime, interval, action);
  }

  /// <summary>A version of two parts, major and minor.</summary>
  public sealed class Version2 : IComparable<Version2>
  {
    public Version2() : this(0, 0) { }

    public Version2(uint major, uint minor)
    {
      Major = major;
      Minor = minor;
    }

    public uint Major { get; }
    public uint Minor { get; }

    public int CompareTo(Version2 other) => Major != other.Major ? Major.CompareTo(other.Major) : Minor.CompareTo(other.Minor);

    public static bool operator <(Version2 left, Version2 right) => left.CompareTo(right) < 0;
    public static bool operator >(Version2 left, Version2 right) => left.CompareTo(right) > 0;

    public override string ToString() => Major + "." + Minor;
  }
}
