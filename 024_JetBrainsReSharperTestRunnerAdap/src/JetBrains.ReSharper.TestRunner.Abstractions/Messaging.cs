using System;
using System.Threading.Tasks;

namespace JetBrains.ReSharper.TestRunner.Abstractions
{
  /// <summary>A type that the protocol between the IDE and the test runner carries.</summary>
  public interface IAutoRegisterInProtocol
  {
  }

  /// <summary>A message to the other side of the protocol.</summary>
  public interface IMessage : IAutoRegisterInProtocol
  {
  }

  /// <summary>A message that the other side answers with a result.</summary>
  public interface IMessage<TResult> : IMessage where TResult : IAutoRegisterInProtocol
  {
  }

  /// <summary>
  /// Messages without a result use the first overload; messages typed with a result use the second,
  /// whose task yields the other side's answer.
  /// </summary>
  public interface IMessageBroker
  {
    Task SendMessage(IMessage message);

    Task<TResult> SendMessage<TResult>(IMessage<TResult> message) where TResult : IAutoRegisterInProtocol;
  }

  /// <summary>A message broker usable from another application domain: the outcome comes back through the task.</summary>
  public interface IInteroperableMessageBroker
  {
    void SendMessage(IMessage message, MarshaledTask task);
  }

  /// <summary>A task completed from another application domain.</summary>
  public class MarshaledTask : LongLivedMarshalByRefObject
  {
    /// <summary>
    /// The outcome may be set only once; a second SetResult or SetException throws from the
    /// completion source.
    /// </summary>
    private readonly TaskCompletionSource<object> mySource = new TaskCompletionSource<object>();

    public Task Task => mySource.Task;

    public virtual void SetResult(object result)
    {
      mySource.SetResult(result);
    }

    public virtual void SetException(Exception exception)
    {
      mySource.SetException(exception);
    }
  }

  /// <summary>
  /// Completes both the typed source and the base untyped one, so waiters on either Task see the
  /// same outcome. A result not of type TResult throws from the cast before either task completes.
  /// </summary>
  public class MarshaledTask<TResult> : MarshaledTask
  {
    private readonly TaskCompletionSource<TResult> mySource = new TaskCompletionSource<TResult>();

    public new Task<TResult> Task => mySource.Task;

    public override void SetResult(object result)
    {
      mySource.SetResult((TResult) result);
      base.SetResult(result);
    }

    public override void SetException(Exception exception)
    {
      mySource.SetException(exception);
      base.SetException(exception);
    }
  }

  /// <summary>Marks the classes that handle messages from the IDE.</summary>
  public interface IMessageHandlerMarker
  {
  }

  public interface IMessageHandler<in TRequest, out TResult> where TRequest : IMessage<TResult> where TResult : IAutoRegisterInProtocol
  {
    TResult Execute(TRequest request);
  }

  public interface IMessageHandler<in TMessage> where TMessage : IMessage
  {
    void Execute(TMessage message);
  }
}
