// Stand-in for JetBrains.Threading.AsyncChannel: a queue between producers and a consumer that waits for items
// asynchronously; sends wait while the channel holds its capacity; both give up when the lifetime ends.
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Lifetimes;

namespace JetBrains.Threading
{
  public class AsyncChannel<T>
  {
    private readonly ConcurrentQueue<T> myItems = new ConcurrentQueue<T>();
    private readonly SemaphoreSlim myCount = new SemaphoreSlim(0);
    private readonly SemaphoreSlim mySpace;
    private readonly Lifetime myLifetime;

    public AsyncChannel(Lifetime lifetime, int capacity)
    {
      myLifetime = lifetime;
      mySpace = new SemaphoreSlim(capacity);
    }

    public async Task SendAsync(T item)
    {
      await mySpace.WaitAsync(myLifetime);
      myItems.Enqueue(item);
      myCount.Release();
    }

    public async Task<T> ReceiveAsync()
    {
      await myCount.WaitAsync(myLifetime);
      myItems.TryDequeue(out var item);
      mySpace.Release();
      return item;
    }
  }
}
