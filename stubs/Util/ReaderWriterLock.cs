// Stand-in for the platform's reader-writer lock (JetBrains.Util.Concurrency): its read and write sides taken by using.
using System;
using System.Threading;

namespace JetBrains.Util.Concurrency
{
  public sealed class JetReaderWriterLock
  {
    private readonly ReaderWriterLockSlim myLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

    public JetReaderWriterLock()
    {
      ReadLock = new Side(() => myLock.EnterReadLock(), () => myLock.ExitReadLock(), () => myLock.IsReadLockHeld || myLock.IsWriteLockHeld);
      WriteLock = new Side(() => myLock.EnterWriteLock(), () => myLock.ExitWriteLock(), () => myLock.IsWriteLockHeld);
    }

    public Side ReadLock { get; }
    public Side WriteLock { get; }

    public sealed class Side
    {
      private readonly Action myEnter, myExit;
      private readonly Func<bool> myHeld;

      internal Side(Action enter, Action exit, Func<bool> held)
      {
        myEnter = enter;
        myExit = exit;
        myHeld = held;
      }

      public IDisposable Using()
      {
        myEnter();
        return new Exit(myExit);
      }

      /// <summary>Whether the thread (the current one) holds this side.</summary>
      public bool HasReadAccess(Thread thread) => myHeld();
    }

    private sealed class Exit : IDisposable
    {
      private Action myExit;
      public Exit(Action exit) { myExit = exit; }
      public void Dispose() { myExit?.Invoke(); myExit = null; }
    }
  }
}
