// Stand-in for the platform's shell locks component (JetBrains.Application.Threading), its task host and the reentrancy
// guard of a thread (JetBrains.Threading).
using System;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Lifetimes;
using JetBrains.Threading;

namespace JetBrains.Application.Threading
{
  public interface IThreading { }

  public interface IShellLocks
  {
    TaskHost Tasks { get; }
  }

  [ShellComponent]
  public class ShellLocks : IShellLocks
  {
    public ShellLocks(Lifetime lifetime) { Tasks = new TaskHost(lifetime, ReentrancyGuard.Current); }

    public TaskHost Tasks { get; }
  }
}

namespace JetBrains.Application.Threading.Tasks
{
  /// <summary>Where the tasks of a lifetime would run; nothing here schedules any.</summary>
  public sealed class TaskHost
  {
    public TaskHost(Lifetime lifetime, ReentrancyGuard guard) { }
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
