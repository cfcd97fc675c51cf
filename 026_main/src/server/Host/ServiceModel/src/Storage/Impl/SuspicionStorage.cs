/*
 * Creates and exposes four persistent entity stores for stack frames, stack traces, occurrences
 * and sessions, all opened on the same storage scope and lifetime. Frames and traces use
 * PersistentHashMapStorage, while occurrences and sessions use PersistentStorage. Each store is
 * named after its record type and given an id marshaller, a record marshaller and an id source
 * from the generator. All records except stack traces are written as raw struct bytes.
 */
using DPA.Plugin.Dal.Storage.Impl.Util;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.Util.PersistentMap;

namespace DPA.Plugin.Dal.Storage.Impl
{
    [UsedImplicitly]
    public class SuspicionStorage : ISuspicionStorage
    {
        private static readonly ILogger ourLogger = Logger.GetLogger<SuspicionStorage>();

        public SuspicionStorage(Lifetime lifetime, [NotNull] IStorageScope storageScope, [NotNull] IIdGenerator idGenerator)
        {
            // Store names come from nameof of the record type, so renaming StackFrame, StackTrace,
            // Occurrence or SessionInfo would open a different persisted map.
            StackFrames = new PersistentHashMapStorage<StackFrameId, StackFrame>(
                lifetime,
                storageScope,
                nameof(StackFrame),
                StackFrameId.UnsafeMarshaller,
                Marshallers.StructUnsafeMarshaller<StackFrame>.Instance,
                idGenerator.NextStackFrameId
            );
            
            StackTraces = new PersistentHashMapStorage<StackTraceId, StackTrace>(
                lifetime,
                storageScope,
                nameof(StackTrace),
                StackTraceId.UnsafeMarshaller,
                StackTrace.UnsafeMarshaller,
                idGenerator.NextStackTraceId
            );     
            
            // Occurrence ids come from NextSuspicionId, not from a generator method named after
            // occurrences.
            Occurrences = new PersistentStorage<OccurrenceId, Occurrence>(
                lifetime,
                storageScope,
                nameof(Occurrence),
                OccurrenceId.UnsafeMarshaller,
                Marshallers.StructUnsafeMarshaller<Occurrence>.Instance,
                idGenerator.NextSuspicionId
            );  
            
            Sessions = new PersistentStorage<SessionId, SessionInfo>(
                lifetime,
                storageScope,
                nameof(SessionInfo),
                SessionId.UnsafeMarshaller,
                Marshallers.StructUnsafeMarshaller<SessionInfo>.Instance,
                idGenerator.NextSessionId
            );
        }

        public IEntityStorage<StackFrameId, StackFrame> StackFrames { get; }
        public IEntityStorage<StackTraceId, StackTrace> StackTraces { get; }
        public IEntityStorage<SessionId, SessionInfo> Sessions { get; }
        public IEntityStorage<OccurrenceId, Occurrence> Occurrences { get; }

        public void LogStatistics()
        {
            ourLogger.Verbose($"Stored {nameof(Occurrence)} count: {Occurrences.Count}");
            ourLogger.Verbose($"Stored {nameof(StackTrace)} count: {StackTraces.Count}");
            ourLogger.Verbose($"Stored {nameof(StackFrame)} count: {StackFrames.Count}");
            ourLogger.Verbose($"Stored {nameof(SessionInfo)} count: {Sessions.Count}");
        }
    }
}
