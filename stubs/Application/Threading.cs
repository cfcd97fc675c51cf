// Stand-in for the platform's threading (JetBrains.Application.Threading): the shell locks component with its main
// thread (a dispatcher thread of its own, where guarded work runs one action at a time), its task host, and the
// reentrancy guard of a thread (JetBrains.Threading).
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Lifetimes;
using JetBrains.Threading;

namespace JetBrains.Application.Threading
{
  public interface IThreading
  {
    TaskHost Tasks { get; }
    JetDispatcher Dispatcher { get; }
    ReentrancyGuard ReentrancyGuard { get; }
  }

  /// <summary>The class is not safe to use from several threads at once.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ThreadUnsafeAttribute : Attribute { }

  public interface IShellLocks : IThreading
  {
    GroupingEventHosts GroupingEvents { get; }
  }

  [ShellComponent]
  public class ShellLocks : IShellLocks
  {
    public ShellLocks(Lifetime lifetime)
    {
      Dispatcher = new JetDispatcher(lifetime, "Main");
      Tasks = new TaskHost(lifetime, ReentrancyGuard.Current, Dispatcher);
    }

    public TaskHost Tasks { get; }
    public JetDispatcher Dispatcher { get; }
    public ReentrancyGuard ReentrancyGuard => ReentrancyGuard.Current;
    public GroupingEventHosts GroupingEvents => new GroupingEventHosts(this);
  }

  public static class ThreadingEx
  {

    public static void ExecuteOrQueueEx(this IThreading threading, Lifetime lifetime, string name, Action action) =>
      threading.ExecuteOrQueue(lifetime, name, action);

    /// <summary>The IDE's read lock of its models; here they are read without locking.</summary>
    public static IDisposable UsingReadLock(this IThreading threading) => null;

    /// <summary>An event whose firings within the interval are grouped into one, which runs the action on the main thread.</summary>
    public static GroupingEvent CreateGroupingEvent(this IThreading threading, Lifetime lifetime, string name, TimeSpan interval, Action action = null) =>
      new GroupingEvent(lifetime, name, interval, threading.Dispatcher, action);

    /// <summary>Runs the action now on the main thread, else queues it there; nothing runs once the lifetime has ended.</summary>
    public static void ExecuteOrQueue(this IThreading threading, Lifetime lifetime, string name, Action action)
    {
      if (threading.Dispatcher.CheckAccess()) { if (lifetime.IsAlive) action(); }
      else threading.Dispatcher.BeginInvoke(lifetime, name, action);
    }

    public static void ExecuteOrQueue(this IThreading threading, string name, Action action) => threading.ExecuteOrQueue(Lifetime.Eternal, name, action);

    public static void AssertMainThread(this IThreading threading) => threading.Dispatcher.AssertAccess();

    public static bool IsOnMainThreadGuarded(this IThreading threading) => threading.Dispatcher.CheckAccess();

    /// <summary>Whether the models may be read here: always, as they are read without locking.</summary>
    public static bool IsReadAccessAllowed(this IThreading threading) => true;

    /// <summary>Queues the action to the main thread, unless the lifetime has ended by then.</summary>
    public static void Queue(this IThreading threading, Lifetime lifetime, string name, Action action) =>
      threading.Dispatcher.BeginInvoke(lifetime, name, action);

    public static void ExecuteOrQueueWhenNotGuarded(this IThreading threading, Lifetime lifetime, string name, Action action) =>
      threading.ExecuteOrQueue(lifetime, name, action);

    /// <summary>Runs the action on the main thread once the time has passed, unless the lifetime has ended by then.</summary>
    public static void LifetimedExecute(this IThreading threading, Lifetime lifetime, Action action, TimeSpan delay) =>
      threading.QueueAt(lifetime, "LifetimedExecute", delay, action);

    /// <summary>Queues the action to the main thread once the time has passed, unless the lifetime has ended by then.</summary>
    public static void QueueAt(this IThreading threading, Lifetime lifetime, string name, TimeSpan delay, Action action) =>
      Task.Delay(delay, lifetime).ContinueWith(_ => threading.Dispatcher.BeginInvoke(lifetime, name, action), TaskContinuationOptions.OnlyOnRanToCompletion);

  }
}

namespace JetBrains.Application.Threading
{
  public static class GroupingEventEx
  {
    /// <summary>The target takes the source's value once the grouping event lets out the source's changes, for the lifetime.</summary>
    public static void FlowIntoViaGroupingEvent<T>(this JetBrains.DataFlow.IProperty<T> source, Lifetime lifetime, JetBrains.DataFlow.IProperty<T> target,
      GroupingEvent groupingEvent)
    {
      source.Change.Advise(lifetime, _ => groupingEvent.FireIncoming());
      groupingEvent.Outgoing.Advise(lifetime, _ => target.Value = source.Value);
    }
  }

  /// <summary>Where grouping events are made, for the reentrancy guard context their action runs in.</summary>
  public sealed class GroupingEventHosts
  {
    private readonly IThreading myThreading;
    public GroupingEventHosts(IThreading threading) { myThreading = threading; }

    public GroupingEvent CreateEvent(Lifetime lifetime, string name, TimeSpan interval, JetBrains.Threading.Rgc rgc, Action action) =>
      myThreading.CreateGroupingEvent(lifetime, name, interval, action);

    /// <summary>The grouping events of the context.</summary>
    public GroupingEventHost this[JetBrains.Threading.Rgc rgc] => new GroupingEventHost(this, rgc);
  }

  public sealed class GroupingEventHost
  {
    private readonly GroupingEventHosts myHosts;
    private readonly JetBrains.Threading.Rgc myRgc;

    internal GroupingEventHost(GroupingEventHosts hosts, JetBrains.Threading.Rgc rgc)
    {
      myHosts = hosts;
      myRgc = rgc;
    }

    public GroupingEvent CreateEvent(Lifetime lifetime, string name, TimeSpan interval, Action action = null) =>
      myHosts.CreateEvent(lifetime, name, interval, myRgc, action);
  }

  /// <summary>Firings of <see cref="Incoming"/> within the interval of the first make one firing of <see cref="Outgoing"/>, on the main thread.</summary>
  public sealed class GroupingEvent
  {
    private readonly Lifetime myLifetime;
    private readonly TimeSpan myInterval;
    private readonly JetDispatcher myDispatcher;
    private readonly object myLock = new object();
    private bool myPending;

    public GroupingEvent(Lifetime lifetime, string name, TimeSpan interval, JetDispatcher dispatcher, Action action)
    {
      myLifetime = lifetime;
      myInterval = interval;
      myDispatcher = dispatcher;
      Incoming = new JetBrains.DataFlow.SimpleSignal(lifetime, name + ".Incoming");
      Outgoing = new JetBrains.DataFlow.SimpleSignal(lifetime, name + ".Outgoing");
      Incoming.Advise(lifetime, _ => FireIncomingDontProlongate());
      if (action != null) Outgoing.Advise(lifetime, _ => action());
    }

    public JetBrains.DataFlow.ISimpleSignal Incoming { get; }
    public JetBrains.DataFlow.ISimpleSignal Outgoing { get; }

    public void FireIncoming() => FireIncomingDontProlongate();

    private readonly JetBrains.DataFlow.Property<bool> myIsWaiting = new JetBrains.DataFlow.Property<bool>("GroupingEvent.IsWaiting", false);

    /// <summary>True from a firing of Incoming until Outgoing fires for it.</summary>
    public JetBrains.DataFlow.IProperty<bool> CreateIsWaitingProperty() => myIsWaiting;

    /// <summary>Fires <see cref="Outgoing"/> once the interval since the first firing not yet let out has passed.</summary>
    public void FireIncomingDontProlongate()
    {
      lock (myLock)
      {
        if (myPending) return;
        myPending = myIsWaiting.Value = true;
      }
      Task.Delay(myInterval).ContinueWith(_ => myDispatcher.BeginInvoke(myLifetime, "GroupingEvent", () =>
      {
        lock (myLock) myPending = false;
        Outgoing.Fire(JetBrains.Core.Unit.Instance);
        lock (myLock) myIsWaiting.Value = myPending;
      }));
    }
  }
}

namespace JetBrains.Application.Threading.Tasks
{
  public enum Scheduling { MainGuard, MainDispatcher, FreeThreaded }

  /// <summary>Runs its tasks one at a time, in order, on the task host's threads.</summary>
  public sealed class SingleThreadExecutor : TaskScheduler
  {
    private readonly object myLock = new object();
    private Task myLast = Task.CompletedTask;

    public SingleThreadExecutor(Lifetime lifetime, TaskHost tasks, string name) { }

    protected override void QueueTask(Task task)
    {
      lock (myLock) myLast = myLast.ContinueWith(_ => TryExecuteTask(task), TaskScheduler.Default);
    }

    protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;
    protected override System.Collections.Generic.IEnumerable<Task> GetScheduledTasks() => null;
  }

  public static class TaskAttachEx
  {
    /// <summary>Completes the source as the task completes.</summary>
    public static void FlowInto<T>(this Task<T> task, TaskCompletionSource<T> source, TaskScheduler scheduler) =>
      task.ContinueWith(t =>
      {
        if (t.IsCanceled) source.TrySetCanceled();
        else if (t.IsFaulted) source.TrySetException(t.Exception.InnerExceptions);
        else source.TrySetResult(t.Result);
      }, scheduler);

    /// <summary>Makes the task running now wait for this one, and fail with it.</summary>
    public static void AttachToParentWithExceptionPropagation(this Task task) =>
      task.ContinueWith(t => t.GetAwaiter().GetResult(), TaskContinuationOptions.AttachedToParent);
  }

  /// <summary>Where the tasks of a lifetime run: on the thread pool, or queued to the main thread.</summary>
  public sealed class TaskHost
  {
    public TaskHost(Lifetime lifetime, ReentrancyGuard guard) : this(lifetime, guard, null) { }

    /// <param name="dispatcher">the main thread; without one, guarded tasks run on the thread pool</param>
    public TaskHost(Lifetime lifetime, ReentrancyGuard guard, JetDispatcher dispatcher)
    {
      GuardedMainThreadScheduler = dispatcher?.Scheduler ?? TaskScheduler.Default;
    }

    public TaskScheduler Scheduler => TaskScheduler.Default;
    public TaskScheduler GuardedMainThreadScheduler { get; }
    public TaskScheduler UnguardedMainThreadScheduler => GuardedMainThreadScheduler;
    public TaskFactory Factory { get; } = new TaskFactory(TaskScheduler.Default);

    public Task Create(Lifetime lifetime, Action action) => new Task(action, lifetime);

    public void Start(Task task) => task.Start(Scheduler);

    /// <summary>Runs the action on the thread pool while the lifetime lasts.</summary>
    public Task Queue(Lifetime lifetime, Action action) => Task.Run(() => { if (lifetime.IsAlive) action(); });

    /// <summary>Continues on the thread pool, unless already off the main thread.</summary>
    public Task YieldIfNeeded(Lifetime lifetime) => YieldTo(lifetime, Scheduling.FreeThreaded);

    public Task YieldToIfNeeded(Lifetime lifetime) => YieldIfNeeded(lifetime);

    public Task YieldTo(Lifetime lifetime, Scheduling scheduling) =>
      Task.Factory.StartNew(() => lifetime.ThrowIfNotAlive(), lifetime, TaskCreationOptions.None, scheduling == Scheduling.FreeThreaded ? Scheduler : GuardedMainThreadScheduler);

    /// <summary>Runs the asynchronous work; the task is that work's.</summary>
    public Task StartNew(Lifetime lifetime, Scheduling scheduling, Func<Task> action) =>
      Task.Factory.StartNew(action, lifetime, TaskCreationOptions.None, scheduling == Scheduling.FreeThreaded ? Scheduler : GuardedMainThreadScheduler).Unwrap();

    public Task<T> StartNew<T>(Lifetime lifetime, Scheduling scheduling, Func<Task<T>> action) =>
      Task.Factory.StartNew(action, lifetime, TaskCreationOptions.None, scheduling == Scheduling.FreeThreaded ? Scheduler : GuardedMainThreadScheduler).Unwrap();

    public Task<T> StartNew<T>(Lifetime lifetime, Scheduling scheduling, Func<T> function) =>
      Task.Factory.StartNew(function, lifetime, TaskCreationOptions.None, scheduling == Scheduling.FreeThreaded ? Scheduler : GuardedMainThreadScheduler);

    public Task StartNew(Lifetime lifetime, Scheduling scheduling, Action action) =>
      Task.Factory.StartNew(action, lifetime, TaskCreationOptions.None, scheduling == Scheduling.FreeThreaded ? Scheduler : GuardedMainThreadScheduler);
  }
}

namespace JetBrains.Threading
{
  /// <summary>The reentrancy guard context an action runs in; invariant: the main thread, guarded or not.</summary>
  public sealed class Rgc
  {
    public static readonly Rgc Invariant = new Rgc();
  }

  public sealed class ReentrancyGuard
  {
    [ThreadStatic] private static ReentrancyGuard ourCurrent;

    /// <summary>The guard of the current thread.</summary>
    public static ReentrancyGuard Current => ourCurrent ?? (ourCurrent = new ReentrancyGuard());

    /// <summary>The IDE checks that guarded work runs on the main thread; the host runs some off it, so nothing is checked.</summary>
    public void AssertGuarded() { }
  }

  public delegate void OnWaitTimeout();

  public static class RunOrSleepEx
  {
    /// <summary>Waits for the task as <see cref="JetDispatcher.RunOrSleep"/> does; a fault is thrown.</summary>
    public static void RunOrSleep(this Task task)
    {
      JetDispatcher.RunOrSleep(task, TimeSpan.MaxValue);
      task.Wait();
    }
  }

  /// <summary>The main thread: a thread of its own that runs the queued actions one at a time until its lifetime ends.</summary>
  public sealed class JetDispatcher
  {
    private readonly BlockingCollection<Action> myQueue = new BlockingCollection<Action>();
    private readonly Thread myThread;
    [ThreadStatic] private static JetDispatcher ourCurrent;

    public JetDispatcher(Lifetime lifetime, string name)
    {
      myThread = new Thread(() =>
      {
        ourCurrent = this;
        foreach (var action in myQueue.GetConsumingEnumerable()) Run(action);
      }) { Name = name, IsBackground = true };
      myThread.Start();
      Scheduler = new DispatcherTaskScheduler(this);
      lifetime.OnTermination(myQueue.CompleteAdding);
    }

    public TaskScheduler Scheduler { get; }

    public bool CheckAccess() => Thread.CurrentThread == myThread;

    /// <summary>The host creates and ends components off the main thread, so this stand-in checks nothing.</summary>
    public void AssertAccess() { }

    public void BeginInvoke(Lifetime lifetime, string name, Action action) => Queue(() => { if (lifetime.IsAlive) action(); });

    public void BeginInvoke(string name, Action action) => Queue(action);

    /// <summary>Runs the action on the main thread and waits for it; what it throws is thrown here.</summary>
    public void Invoke(string name, Action action)
    {
      if (CheckAccess())
      {
        action();
        return;
      }
      Exception error = null;
      using (var done = new ManualResetEventSlim())
      {
        Queue(() =>
        {
          try { action(); }
          catch (Exception e) { error = e; }
          finally { done.Set(); }
        });
        done.Wait();
      }
      if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>Lets the main thread run what is queued to it: it always does here.</summary>
    public static void PumpMessagesOnce() { }

    internal void Queue(Action action)
    {
      try { myQueue.Add(action); }
      catch (InvalidOperationException) { /* the dispatcher's lifetime has ended: nothing runs any more */ }
    }

    private static void Run(Action action)
    {
      try { action(); }
      catch (Exception e) { JetBrains.Util.Logging.Logger.GetLogger(typeof(JetDispatcher)).Error(e, "Main thread action failed"); }
    }

    /// <summary>Waits for the task; on the main thread it runs the queued actions meanwhile, so that the task can use that thread.</summary>
    public static void RunOrSleep(Task task, TimeSpan timeout, OnWaitTimeout onTimeout = null)
    {
      var dispatcher = ourCurrent;
      var deadline = timeout == TimeSpan.MaxValue ? DateTime.MaxValue : DateTime.UtcNow + timeout;
      while (!task.IsCompleted)
      {
        if (DateTime.UtcNow >= deadline) { onTimeout?.Invoke(); return; }
        if (dispatcher != null && dispatcher.myQueue.TryTake(out var action, 10)) Run(action);
        else if (dispatcher == null) ((IAsyncResult) task).AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(100));
      }
      task.GetAwaiter().GetResult();
    }

    private sealed class DispatcherTaskScheduler : TaskScheduler
    {
      private readonly JetDispatcher myDispatcher;
      public DispatcherTaskScheduler(JetDispatcher dispatcher) { myDispatcher = dispatcher; }
      protected override void QueueTask(Task task) => myDispatcher.Queue(() => TryExecuteTask(task));
      protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => myDispatcher.CheckAccess() && TryExecuteTask(task);
      protected override System.Collections.Generic.IEnumerable<Task> GetScheduledTasks() => null;
    }
  }
}

namespace JetBrains.Application.Threading
{
  /// <summary>Tells the work of an interruptable activity to stop: it throws when the activity is interrupted.</summary>
  public static class InterruptableActivityCookie
  {
    [ThreadStatic] internal static Func<bool> Interrupted;

    public static void CheckAndThrow()
    {
      if (Interrupted?.Invoke() == true) throw new OperationCanceledException();
    }
  }

  /// <summary>Work that reads the model in three steps: <see cref="FuncStart"/> at once on the calling thread, <see cref="FuncRun"/>
  /// on a thread of the pool, then <see cref="FuncCompleted"/> on the main thread; when the condition interrupts the work
  /// (or it throws <see cref="OperationCanceledException"/>), <see cref="FuncCancelled"/> runs on the main thread instead.</summary>
  public class InterruptableReadActivityThe
  {
    private readonly Lifetime myLifetime;
    private readonly IShellLocks myLocks;
    private readonly Func<bool> myInterrupted;

    public InterruptableReadActivityThe(Lifetime lifetime, IShellLocks locks, Func<bool> interrupted)
    {
      myLifetime = lifetime;
      myLocks = locks;
      myInterrupted = interrupted;
    }

    public Action FuncStart { get; set; }
    public Action FuncRun { get; set; }
    public Action FuncCompleted { get; set; }
    public Action FuncCancelled { get; set; }

    public void DoStart()
    {
      FuncStart?.Invoke();
      Task.Run(() =>
      {
        InterruptableActivityCookie.Interrupted = myInterrupted;
        try
        {
          FuncRun?.Invoke();
          InterruptableActivityCookie.CheckAndThrow();
        }
        catch (OperationCanceledException)
        {
          myLocks.Dispatcher.BeginInvoke(myLifetime, "InterruptableReadActivity.Cancelled", () => FuncCancelled?.Invoke());
          return;
        }
        finally
        {
          InterruptableActivityCookie.Interrupted = null;
        }
        myLocks.Dispatcher.BeginInvoke(myLifetime, "InterruptableReadActivity.Completed", () => FuncCompleted?.Invoke());
      });
    }
  }
}

namespace JetBrains.Application.Threading
{
  public enum GroupingEventProlongation { None, Incoming }

  /// <summary>Firings of the incoming event make one firing of <see cref="Outgoing"/> on a thread of the pool, once
  /// <see cref="WaitTime"/> has passed since the last of them.</summary>
  public sealed class FreeThreadedGroupingEvent
  {
    private readonly Lifetime myLifetime;
    private int myGeneration;

    public FreeThreadedGroupingEvent(Lifetime lifetime, Tasks.TaskHost tasks, GroupingEventProlongation prolongation, TimeSpan waitTime, bool isPersistent)
    {
      myLifetime = lifetime;
      WaitTime = waitTime;
      Outgoing = new JetBrains.DataFlow.SimpleSignal(lifetime, "FreeThreadedGroupingEvent.Outgoing");
    }

    public TimeSpan WaitTime { get; set; }
    public JetBrains.DataFlow.ISimpleSignal Outgoing { get; }

    public void FireIncoming()
    {
      var generation = Interlocked.Increment(ref myGeneration);
      Task.Delay(WaitTime).ContinueWith(_ =>
      {
        if (generation == Volatile.Read(ref myGeneration) && myLifetime.IsAlive) Outgoing.Fire(JetBrains.Core.Unit.Instance);
      });
    }
  }
}
