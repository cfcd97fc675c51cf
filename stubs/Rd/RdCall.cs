// Stand-in for Rd calls (JetBrains.Rd.Tasks): the calling side sends a request under a new task id; the handling side
// runs the handler set on its endpoint (requests that come before it is set wait for it) and sends the task's outcome
// back to that id.
using System;
using System.Threading.Tasks;
using JetBrains.Lifetimes;
using JetBrains.Rd.Base;
using JetBrains.Serialization;

namespace JetBrains.Rd.Tasks
{
  public interface IRdTask<T>
  {
    Task<T> AsTask();
  }

  public class RdTask<T> : IRdTask<T>
  {
    private readonly TaskCompletionSource<T> mySource =
      new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

    public static RdTask<T> Successful(T value)
    {
      var task = new RdTask<T>();
      task.mySource.SetResult(value);
      return task;
    }

    public static RdTask<T> Cancelled()
    {
      var task = new RdTask<T>();
      task.mySource.SetCanceled();
      return task;
    }

    public static RdTask<T> Faulted(Exception exception)
    {
      var task = new RdTask<T>();
      task.mySource.SetException(exception);
      return task;
    }

    internal TaskCompletionSource<T> Source => mySource;

    public Task<T> AsTask() => mySource.Task;
  }

  /// <summary>How long a call waits for its response.</summary>
  public sealed class RpcTimeouts
  {
    /// <summary>
    /// The warn time is ignored in this stub; Rd's RpcTimeouts keeps it as WarnAwaitTime, after
    /// which a call that is still waiting logs a warning instead of failing.
    /// </summary>
    public RpcTimeouts(TimeSpan warnAwaitTime, TimeSpan errorAwaitTime) { ErrorAwaitTime = errorAwaitTime; }

    public TimeSpan ErrorAwaitTime { get; }
  }

  public static class RdTaskEx
  {
    /// <summary>An Rd task of no value that ends as the task does.</summary>
    public static RdTask<JetBrains.Core.Unit> ToRdTask(this Task task) =>
      task.ContinueWith(t =>
      {
        t.GetAwaiter().GetResult();
        return JetBrains.Core.Unit.Instance;
      }, TaskContinuationOptions.ExecuteSynchronously).ToRdTask();

    /// <summary>An Rd task that ends as the task does.</summary>
    public static RdTask<T> ToRdTask<T>(this Task<T> task)
    {
      var result = new RdTask<T>();
      task.ContinueWith(outcome =>
      {
        if (outcome.IsCanceled) result.Source.SetCanceled();
        else if (outcome.IsFaulted) result.Source.SetException(outcome.Exception.GetBaseException());
        else result.Source.SetResult(outcome.Result);
      }, TaskContinuationOptions.ExecuteSynchronously);
      return result;
    }
  }

  public interface IRdCall<in TReq, TRes>
  {
    IRdTask<TRes> Start(TReq request);
    TRes Sync(TReq request);
  }

  public interface IRdEndpoint<TReq, TRes>
  {
    void Set(Func<Lifetime, TReq, RdTask<TRes>> handler);
  }

  public class RdCall<TReq, TRes> : RdReactiveBase, IRdCall<TReq, TRes>, IRdEndpoint<TReq, TRes>
  {
    private static readonly TimeSpan ourSyncTimeout = TimeSpan.FromSeconds(10);

    private const int Succeeded = 0, Cancelled = 1, Faulted = 2;

    private readonly CtxReadDelegate<TReq> myReadRequest;
    private readonly CtxWriteDelegate<TReq> myWriteRequest;
    private readonly CtxReadDelegate<TRes> myReadResponse;
    private readonly CtxWriteDelegate<TRes> myWriteResponse;
    private Func<Lifetime, TReq, RdTask<TRes>> myHandler;
    private readonly System.Collections.Generic.List<UnsafeReader> myEarlyRequests = new System.Collections.Generic.List<UnsafeReader>();
    private Lifetime myBindLifetime;

    public RdCall(CtxReadDelegate<TReq> readRequest, CtxWriteDelegate<TReq> writeRequest,
      CtxReadDelegate<TRes> readResponse, CtxWriteDelegate<TRes> writeResponse)
    {
      myReadRequest = readRequest;
      myWriteRequest = writeRequest;
      myReadResponse = readResponse;
      myWriteResponse = writeResponse;
    }

    public bool ValueCanBeNull { get; set; }

    public static RdCall<TReq, TRes> Read(SerializationCtx ctx, UnsafeReader reader,
      CtxReadDelegate<TReq> readRequest, CtxWriteDelegate<TReq> writeRequest,
      CtxReadDelegate<TRes> readResponse, CtxWriteDelegate<TRes> writeResponse) =>
      new RdCall<TReq, TRes>(readRequest, writeRequest, readResponse, writeResponse).WithId(RdId.Read(reader));

    public static void Write(SerializationCtx ctx, UnsafeWriter writer, RdCall<TReq, TRes> value) =>
      value.RdId.Write(writer);

    protected override void Init(Lifetime lifetime)
    {
      myBindLifetime = lifetime;
      base.Init(lifetime);
    }

    /// <summary>A handler whose task the response waits for.</summary>
    public void Set(Func<Lifetime, TReq, Task<TRes>> handler) => Set((lifetime, request) => handler(lifetime, request).ToRdTask());

    /// <summary>Requests that came before the handler was set are handled now.</summary>
    public void Set(Func<Lifetime, TReq, RdTask<TRes>> handler)
    {
      UnsafeReader[] early;
      lock (myEarlyRequests)
      {
        myHandler = handler;
        early = myEarlyRequests.ToArray();
        myEarlyRequests.Clear();
      }
      foreach (var request in early) OnWireReceived(request);
    }

    /// <summary>A handler that answers at once.</summary>
    public void Set(Func<TReq, TRes> handler) => Set((lifetime, request) => RdTask<TRes>.Successful(handler(request)));

    public IRdTask<TRes> Start(TReq request)
    {
      var proto = Proto ?? throw new InvalidOperationException($"Call {this} is not bound");
      var ctx = SerializationContext;
      var task = new RdTask<TRes>();
      var taskId = proto.Identities.Next(RdId);
      var waiting = Lifetime.Define(myBindLifetime);
      proto.Wire.Advise(waiting.Lifetime, new Response(taskId, reader =>
      {
        waiting.Terminate();
        switch (reader.ReadInt())
        {
          case Succeeded:
            task.Source.SetResult(myReadResponse(ctx, reader));
            break;
          case Cancelled:
            task.Source.SetCanceled();
            break;
          default:
            task.Source.SetException(new Exception(reader.ReadString()));
            break;
        }
      }));
      proto.Wire.Send(RdId, writer =>
      {
        taskId.Write(writer);
        myWriteRequest(ctx, writer, request);
      });
      return task;
    }

    public TRes Sync(TReq request) => Sync(request, new RpcTimeouts(ourSyncTimeout, ourSyncTimeout));

    public TRes Sync(TReq request, RpcTimeouts timeouts)
    {
      var task = Start(request).AsTask();
      var timeout = timeouts.ErrorAwaitTime.TotalMilliseconds >= int.MaxValue ? System.Threading.Timeout.InfiniteTimeSpan : timeouts.ErrorAwaitTime;
      if (!((IAsyncResult) task).AsyncWaitHandle.WaitOne(timeout))
        throw new TimeoutException($"No response to {this} in {timeout}");
      return task.GetAwaiter().GetResult();
    }

    /// <summary>A request: the task id, then the request value.</summary>
    public override void OnWireReceived(UnsafeReader reader)
    {
      lock (myEarlyRequests)
        if (myHandler == null)
        {
          myEarlyRequests.Add(reader);
          return;
        }
      var proto = Proto;
      var ctx = SerializationContext;
      var taskId = RdId.Read(reader);
      var request = myReadRequest(ctx, reader);
      RdTask<TRes> result;
      try
      {
        result = myHandler(myBindLifetime, request);
      }
      catch (Exception e)
      {
        result = RdTask<TRes>.Faulted(e);
      }
      result.AsTask().ContinueWith(outcome => proto.Wire.Send(taskId, writer =>
      {
        if (outcome.IsCanceled) writer.Write(Cancelled);
        else if (outcome.IsFaulted)
        {
          // A handler's failure reaches the caller in this stub as a plain Exception whose message
          // is the error's type name and message, while Rd sends an RdFault that the caller gets
          // thrown.
          writer.Write(Faulted);
          var error = outcome.Exception.GetBaseException();
          writer.Write($"{error.GetType().Name}: {error.Message}");
        }
        else
        {
          writer.Write(Succeeded);
          myWriteResponse(ctx, writer, outcome.Result);
        }
      }), TaskContinuationOptions.ExecuteSynchronously);
    }

    private sealed class Response : IRdWireable
    {
      private readonly Action<UnsafeReader> myOnResponse;

      public Response(RdId id, Action<UnsafeReader> onResponse)
      {
        RdId = id;
        myOnResponse = onResponse;
      }

      public RdId RdId { get; }
      public Collections.Viewable.IScheduler WireScheduler => null;
      public void OnWireReceived(UnsafeReader reader) => myOnResponse(reader);
    }
  }
}
