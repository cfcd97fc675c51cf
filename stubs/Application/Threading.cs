// Stand-in for the platform's shell locks component (JetBrains.Application.Threading), its task host and the reentrancy
// guard of a thread (JetBrains.Threading).
using System;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Lifetimes;
using JetBrains.Threading;

namespace JetBrains.Application.Threading
{
  public interface IShellLocks
  {
    TaskHost Tasks { get; }
    /// <summary>Throws off the main thread: the one that created the shell.</summary>
    void AssertMainThread();
  }

  [ShellComponent]
  public class ShellLocks : IShellLocks
  {
    private readonly System.Threading.Thread myMainThread = System.Threading.Thread.CurrentThread;

    public ShellLocks(Lifetime lifetime) { Tasks = new TaskHost(lifetime, ReentrancyGuard.Current); }

    public TaskHost Tasks { get; }

    public void AssertMainThread()
    {
      if (System.Threading.Thread.CurrentThread != myMainThread) throw new InvalidOperationException("Not on the main thread");
    }
  }

  /// <summary>Marks a class whose members are to be called on the main thread only.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ThreadUnsafeAttribute : Attribute { }
}

namespace JetBrains.Application.Threading.Tasks
{
  /// <summary>Where the shell's tasks run: the thread pool.</summary>
  public sealed class TaskHost
  {
    public TaskHost(Lifetime lifetime, ReentrancyGuard guard) { }

    public System.Threading.Tasks.TaskScheduler Scheduler => System.Threading.Tasks.TaskScheduler.Default;
  }
}

namespace JetBrains.Threading
{
  public sealed class ReentrancyGuard
  {
    [ThreadStatic] private static ReentrancyGuard ourCurrent;

    /// <summary>The guard of the current thread.</summary>
    public static ReentrancyGuard Current => ourCurrent ?? (ourCurrent = new ReentrancyGuard());
  }
}
