/*
 * Adapts an IInteroperableMessageBroker to the task-returning IMessageBroker. As a
 * marshal-by-reference object, it can be created inside the UWP AppDomain while it forwards to a
 * broker living in another domain.
 */
using JetBrains.ReSharper.TestRunner.Abstractions;
using JetBrains.ReSharper.TestRunner.Abstractions.Extensions;
using JetBrains.ReSharper.TestRunner.Abstractions.Objects;
using System.Threading.Tasks;

namespace JetBrains.ReSharper.TestRunner.Adapters.UWP
{
    internal class MarshaledMessageBroker : LongLivedMarshalByRefObject, IMessageBroker
    {
        private readonly IInteroperableMessageBroker myInner;

        public MarshaledMessageBroker(IInteroperableMessageBroker inner)
        {
            myInner = inner.NotNull("inner != null");
        }

        /// <summary>
        /// Each send makes a fresh MarshaledTask, hands it to the inner broker as the reply target
        /// and returns that task's Task, which completes when the inner broker answers.
        /// </summary>
        public Task SendMessage(IMessage message)
        {
            var task = new MarshaledTask();
            myInner.SendMessage(message, task);
            return task.Task;
        }

        public Task<TResult> SendMessage<TResult>(IMessage<TResult> message)
            where TResult : IAutoRegisterInProtocol
        {
            var task = new MarshaledTask<TResult>();
            myInner.SendMessage(message, task);
            return task.Task;
        }
    }
}
