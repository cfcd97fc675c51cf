/*
 * Turns an event stream held in memory-mapped storage into typed signals, driven by background
 * polling. StartProcessing opens the shared storage file, takes its first section as the global
 * section, and starts an asynchronous pipeline without awaiting it. The pipeline waits for a
 * session header, then splits the global section into rundown, runtime-metadata and runtime-data
 * streams. It replays the rundown if the header asks for one, then merges the two runtime streams
 * in timestamp order. Header polling runs on one scheduler. All other reading and every signal
 * fire after the header run on the data-processing scheduler, which is also where the
 * pending-event and buffer fields are touched.
 */
using System;
using System.Threading.Tasks;
using Armature;
using DPA.Plugin.EtwStreamingDal;
using DPA.Plugin.Implementation.Etw.ChunkedRingBufferStreamingSection;
using DPA.Plugin.Implementation.Etw.Sections;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Collections;
using JetBrains.Common.MemoryMappedStorage;
using JetBrains.Common.Util;
using JetBrains.Common.Util.MemoryMappedStorage;
using JetBrains.Common.Util.Tasks;
using JetBrains.DataFlow;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Implementation.Events
{
  [UsedImplicitly]
  public class StreamingDataProvider : IStreamingDataProvider
  {
    [NotNull] private readonly IStreamingStorage myEtwStreamingStorage;
    [NotNull] private readonly ITaskScheduler myHeaderReadScheduler;
    [NotNull] private readonly ITaskScheduler myDataProcessingScheduler;


    /// <summary>
    /// Bounds how long GetHeaderAsync keeps polling; with the 100 ms idle interval this is roughly
    /// 200 polls before it gives up.
    /// </summary>
    private static readonly TimeSpan ourHeaderAwaitTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Injection key for the constructor's header scheduler; DataProcessingScheduler below is the
    /// key for the other scheduler.
    /// </summary>
    public const string HeaderReadScheduler = "HeaderReadScheduler";

    public const string DataProcessingScheduler = "DataProcessingScheduler";

    private static readonly ILogger ourLogger = Logger.GetLogger<StreamingDataProvider>();

    public StreamingDataProvider(Lifetime lifetime, SessionId sessionId,
      [NotNull] IStreamingStorage etwStreamingStorage,
      [NotNull, Inject(HeaderReadScheduler)]
      ITaskScheduler headerReadScheduler,
      [NotNull, Inject(DataProcessingScheduler)]
      ITaskScheduler dataReadScheduler)
    {
      myEtwStreamingStorage = etwStreamingStorage ?? throw new ArgumentNullException(nameof(etwStreamingStorage));
      myHeaderReadScheduler = headerReadScheduler ?? throw new ArgumentNullException(nameof(headerReadScheduler));
      myDataProcessingScheduler = dataReadScheduler ?? throw new ArgumentNullException(nameof(dataReadScheduler));

      StreamingFinished = new SimpleSignal(lifetime, nameof(StreamingFinished));
      RundownFinished = new SimpleSignal(lifetime, nameof(RundownFinished));
      OnSessionHeader = new Signal<SessionHeader>(lifetime, nameof(OnSessionHeader));
      OnModuleLoad = new Signal<ModuleLoad>(lifetime, nameof(OnModuleLoad));
      OnMethodLoad = new Signal<MethodLoad>(lifetime, nameof(OnMethodLoad));
      OnMethodOffsets = new Signal<MethodOffsets>(lifetime, nameof(OnMethodOffsets));
      OnCompoundAllocationTick = new Signal<CompoundAllocationTick>(lifetime, nameof(OnCompoundAllocationTick));

      // Two separate lifetimes are used so that processing can be cancelled independently of the
      // mapped storage it reads.
      var streamingLifetimeDefinition = Lifetime.Define($"Session {sessionId} streaming");
      var dataAccessLifetimeDefinition = Lifetime.Define($"Session {sessionId} dataAccess");
      // Order matters: terminating the streaming lifetime first ends the processing lifetime built
      // on it, and only then is the data-access lifetime that owns the storage and every created
      // section terminated.
      lifetime.OnTermination(()
        =>
      {
        ILoggerEx.Verbose(ourLogger, "Lifetime is terminating");
        streamingLifetimeDefinition.Terminate();
        ILoggerEx.Verbose(ourLogger, "streamingLifetime terminated");
        dataAccessLifetimeDefinition.Terminate();
        ILoggerEx.Verbose(ourLogger, "Lifetime is terminated");
      });

      myDataAccessLifetime = dataAccessLifetimeDefinition.Lifetime;
      myProcessingLifetime = new AsyncLifetime(streamingLifetimeDefinition.Lifetime,
        $"{nameof(StreamingDataProvider)} processing lifetime");
    }

    private void FireRundownFinished()
    {
      ILoggerEx.Verbose(ourLogger, "Fire RundownFinished signal");
      RundownFinished.Fire();
    }

    private void FireStreamingFinished()
    {
      ILoggerEx.Verbose(ourLogger, "Fire StreamingFinished signal");
      StreamingFinished.Fire();
    }

    /// <summary>
    /// Opens the shared file at offset 0 and keeps its first section as the global section. The
    /// temporary lifetime only scopes the enumeration, while the section itself lives on
    /// myDataAccessLifetime.
    /// </summary>
    private void AttachStreaming()
    {
      ILoggerEx.Verbose(ourLogger, "Attaching streaming");
      myStorage = MemoryMappedStorageFactory.OpenReadWrite(myDataAccessLifetime,
        myEtwStreamingStorage.StorageFileHandle, 0);

      using (var sectionDefinition = new LifetimeDefinition())
      {
        var sectionsEnumerator =
          myStorage.LoadSections(sectionDefinition.Lifetime);
        sectionsEnumerator.MoveNext();
        myGlobalSection = sectionsEnumerator.Current.CreateSection(myDataAccessLifetime);
      }
    }

    /// <summary>
    /// Returns at once; the streaming task is started without being awaited, so results arrive only
    /// through the signals. With no storage, it goes straight to firing StreamingFinished.
    /// </summary>
    public void StartProcessing()
    {
      AttachStreaming();
      if (myStorage != null)
        HandleStreamingAsync();
      else
        TerminateAsync();
    }

    public ISimpleSignal StreamingFinished { get; }
    public ISimpleSignal RundownFinished { get; }

    public ISignal<SessionHeader> OnSessionHeader { get; }

    public ISignal<ModuleLoad> OnModuleLoad { get; }

    public ISignal<MethodLoad> OnMethodLoad { get; }

    public ISignal<MethodOffsets> OnMethodOffsets { get; }

    public ISignal<CompoundAllocationTick> OnCompoundAllocationTick { get; }

    /// <summary>
    /// Per-event outcome of the rundown stream. Complete means a CompleteRundown event was read,
    /// Finished means a Finished event was read, and MoreEvents means an ordinary event was
    /// consumed.
    /// </summary>
    private enum ReadRundownStatus
    {
      NoEvents,
      MoreEvents,
      Complete,
      Finished
    }

    private enum ReadRuntimeStatus
    {
      NoEvents,
      MoreEvents,
      Finished
    }


    private readonly Lifetime myDataAccessLifetime;

    private readonly AsyncLifetime myProcessingLifetime;

    private IMemoryMappedStorage myStorage;
    private ISectionsEnumerator mySectionsEnumerator;

    private IReadonlyMemoryMappedSection myMethodOffsetsDataSection;
    private IReadonlyMemoryMappedSection myMethodOffsetsDataRundownSection;

    private IReadonlyMemoryMappedSection myStackIndexSection;

    /// <summary>
    /// Pending events from the two runtime streams: an event is read ahead and held here until
    /// ReadRuntime decides which stream goes next, and it is cleared when its payload is consumed.
    /// </summary>
    private Event? myLastRuntimeMetadataEvent;
    private Event? myLastRuntimeDataEvent;

    private IStreamSection myRundownSection;
    private IStreamSection myRuntimeMetadataSection;
    private StreamChunkedRingBufferSection myRuntimeDataSection;

    private IMemoryMappedSection myGlobalSection;
    private int myPid;

    /// <summary>
    /// Initial scratch buffers for stack and allocation decoding. They are passed by ref, so the
    /// readers may replace them with larger arrays that are then kept for later events.
    /// </summary>
    private ulong[] myStackCachedArray = new ulong[100];
    private byte[] myBytesCache = new byte[1024];
    private char[] myCharsCache = new char[1024];

    /// <summary>
    /// Caps how many events one scheduled task reads, so each task stays short. A full batch loops
    /// back at once, while a partial one ends in NoEvents and an idle delay.
    /// </summary>
    private const int EventsPerTask = 1000;

    private static readonly TimeSpan ourHeaderIdleInterval = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan ourRundownIdleInterval = TimeSpan.FromMilliseconds(1000);
    private static readonly TimeSpan ourRuntimeIdleInterval = TimeSpan.FromMilliseconds(1000);

    /// <summary>
    /// Must run after the header has arrived. Each section after the global one is wrapped by its
    /// type; a repeated type overwrites the earlier wrapper, and an unknown type throws.
    /// </summary>
    private void CreateSectionEnumerators()
    {
      using (var sectionDefinition = new LifetimeDefinition())
      {
        mySectionsEnumerator =
          myGlobalSection.LoadSections(sectionDefinition.Lifetime);
        while (mySectionsEnumerator.MoveNext())
        {
          var section = mySectionsEnumerator.Current.CreateSection(myDataAccessLifetime);

          switch ((SectionType) mySectionsEnumerator.Current.Type)
          {
            case SectionType.Rundown:
              myRundownSection = new StreamChunkedRingBufferSection(myDataAccessLifetime, section);
              break;
            case SectionType.RuntimeMetadata:
              myRuntimeMetadataSection = new StreamChunkedRingBufferSection(myDataAccessLifetime, section);
              break;
            case SectionType.RuntimeData:
              myRuntimeDataSection = new StreamChunkedRingBufferSection(myDataAccessLifetime, section);
              break;
            default:
              throw new ArgumentOutOfRangeException();
          }
        }
      }
    }

    /// <summary>
    /// Pipeline order: header, section setup, optional rundown, runtime, then StreamingFinished. A
    /// null header (timeout) skips straight to termination. A rundown that ends with Finished
    /// returns false and skips the runtime phase. Cancellation is logged and swallowed, so
    /// StreamingFinished is not fired on that path, while other exceptions are logged and rethrown.
    /// </summary>
    private async Task HandleStreamingAsync()
    {
      SessionHeader header = null;
      try
      {
        ILoggerEx.Verbose(ourLogger, "Start process streaming");
        header = await GetHeaderAsync();
        if (header != null)
        {
          ILoggerEx.Verbose(ourLogger, "Header received, pid: {0} with rundown: {1}", header.ProcessId,
            header.WithRundown);

          // prepare readers.
          await myDataProcessingScheduler.Schedule(myProcessingLifetime,
            cancelationToken =>
            {
              CreateSectionEnumerators();
            });

          var rundownComplete = false;
          if (header.WithRundown)
          {
            rundownComplete = await ProceedRundownAsync(header);
            ILoggerEx.Verbose(ourLogger, "Proceed rundown finished, pid: {0}", header.ProcessId);
          }

          if (!header.WithRundown || (header.WithRundown && rundownComplete))
          {
            await ProceedRuntimeAsync();
            ILoggerEx.Verbose(ourLogger, "Proceed runtime finished, pid: {0}", header.ProcessId);
          }
        }

        await TerminateAsync();
        ILoggerEx.Verbose(ourLogger, "Termination complete finished, pid: {0}",
          header?.ProcessId.ToString() ?? "no pid");
      }
      catch (OperationCanceledException)
      {
        ILoggerEx.Verbose(ourLogger, "streaming handling cancelled, pid: {0}",
          header?.ProcessId.ToString() ?? "no pid");
      }
      catch (Exception e)
      {
        ILoggerEx.Error(ourLogger, e, "streaming handling aborted, pid: {0}", header?.ProcessId.ToString() ?? "no pid");
        throw;
      }
      finally
      {
        ILoggerEx.Verbose(ourLogger, "streaming handling finished, pid: {0}",
          header?.ProcessId.ToString() ?? "no pid");
      }
    }

    /// <summary>
    /// Loops until a Finished event is read or processing is cancelled. MoreEvents falls through
    /// the switch and schedules the next batch immediately, and NoEvents waits one second first.
    /// </summary>
    private async Task ProceedRuntimeAsync()
    {
      while (!myProcessingLifetime.Token.IsCancellationRequested)
      {
        var readResult = await myDataProcessingScheduler.Schedule(myProcessingLifetime,
          cancelationToken =>
            ReadRuntimeEvents()).ConfigureAwait(false);

        switch (readResult)
        {
          case ReadRuntimeStatus.NoEvents:
            await Task.Delay(ourRuntimeIdleInterval, myProcessingLifetime.Token).ConfigureAwait(false);
            break;
          case ReadRuntimeStatus.Finished:
            return;
        }
      }
    }

    /// <summary>
    /// Returns true only after a CompleteRundown event. In that case RundownFinished is fired on
    /// the processing scheduler before the runtime phase starts. A Finished event returns false
    /// without firing it.
    /// </summary>
    private async Task<bool> ProceedRundownAsync(SessionHeader header)
    {
      ILoggerEx.Verbose(ourLogger, "Processing rundown, pid: {0}", header.ProcessId);
      var complete = false;
      while (!myProcessingLifetime.Token.IsCancellationRequested && !complete)
        switch (await myDataProcessingScheduler.Schedule(myProcessingLifetime,
          cancellationToken => ReadRundownEvents()).ConfigureAwait(false))
        {
          case ReadRundownStatus.NoEvents:
            await Task.Delay(ourRundownIdleInterval, myProcessingLifetime.Token).ConfigureAwait(false);
            break;
          case ReadRundownStatus.Complete:
            complete = true;
            break;
          case ReadRundownStatus.Finished:
            return false;
        }

      if (complete)
      {
        await myDataProcessingScheduler.Schedule(myProcessingLifetime,
          cancellationToken => FireRundownFinished()).ConfigureAwait(false);
        ILoggerEx.Verbose(ourLogger, "Rundown complete, pid: {0}", header.ProcessId);
      }

      return complete;
    }

    /// <summary>
    /// Polls every 100 ms until a header is read or 20 s have passed since the first attempt.
    /// Timeout and cancellation both return null.
    /// </summary>
    private async Task<SessionHeader> GetHeaderAsync()
    {
      var headerBeginAwaitTimestamp = DateTime.Now;
      while (!myProcessingLifetime.Token.IsCancellationRequested)
      {
        var header = await myHeaderReadScheduler.Schedule<SessionHeader>(myProcessingLifetime,
          cancellationToken => ProcessHeader()).ConfigureAwait(false);

        if (header != null)
          return header;

        var headerAwaitTimoutPeriod = DateTime.Now - headerBeginAwaitTimestamp;
        if (DateTime.Now - headerBeginAwaitTimestamp > ourHeaderAwaitTimeout)
        {
          ILoggerEx.Warn(ourLogger, "No header await in {0}", headerAwaitTimoutPeriod);
          return null;
        }

        await Task.Delay(ourHeaderIdleInterval, myProcessingLifetime.Token).ConfigureAwait(false);
      }

      return null;
    }

    private async Task TerminateAsync()
    {
      await myDataProcessingScheduler.Schedule(myProcessingLifetime, cancellationToken => FireStreamingFinished())
        .ConfigureAwait(false);
    }

    /// <summary>
    /// Example: 2500 queued events give MoreEvents and MoreEvents; the third batch reads 500 and
    /// then returns NoEvents, which triggers the idle delay.
    /// </summary>
    private ReadRundownStatus ReadRundownEvents()
    {
      for (var i = 0; i < EventsPerTask; i++)
        switch (ReadRundown())
        {
          case ReadRundownStatus.NoEvents:
            return ReadRundownStatus.NoEvents;
          case ReadRundownStatus.Complete:
            return ReadRundownStatus.Complete;
          case ReadRundownStatus.Finished:
            return ReadRundownStatus.Finished;
        }

      return ReadRundownStatus.MoreEvents;
    }

    private ReadRuntimeStatus ReadRuntimeEvents()
    {
      for (var i = 0; i < EventsPerTask; i++)
        switch (ReadRuntime())
        {
          case ReadRuntimeStatus.NoEvents:
            return ReadRuntimeStatus.NoEvents;
          case ReadRuntimeStatus.Finished:
            return ReadRuntimeStatus.Finished;
        }

      return ReadRuntimeStatus.MoreEvents;
    }

    /// <summary>
    /// TryReadHeader yields null until the header has been written. On success the pid is kept for
    /// log messages, and OnSessionHeader is fired from the header scheduler.
    /// </summary>
    private SessionHeader ProcessHeader()
    {
      var header =
        myGlobalSection.TryReadHeader(SessionHeaderReader.Read);
      if (header != null)
      {
        myPid = header.ProcessId;
        ILoggerEx.Trace(ourLogger, "Header received, pid: {0} with rundown: {1}", header.ProcessId,
          header.WithRundown);
        OnSessionHeader.Fire(header);
      }

      return header;
    }

    /// <summary>
    /// A missing rundown section is reported as NoEvents. The rundown loop then keeps polling until
    /// an event ends it or processing is cancelled.
    /// </summary>
    private ReadRundownStatus ReadRundown()
    {
      if (myRundownSection == null)
      {
        ILoggerEx.Trace(ourLogger, "myRundownSection == null");
        return ReadRundownStatus.NoEvents;
      }

      if (myRundownSection.HasDataToRead)
      {
        // The event header is read first. Each case then builds its payload object from the same
        // section, so the payload must directly follow the header.
        var @event = new Event(myRundownSection);
        switch (@event.Type)
        {
          case EventType.ModuleLoadRundown:
            OnModuleLoad.Fire(new ModuleLoad(myRundownSection));
            break;
          case EventType.MethodLoadRundown:
            OnMethodLoad.Fire(new MethodLoad(myRundownSection));
            break;
          case EventType.MethodOffsetsRundown:
            OnMethodOffsets.Fire(new MethodOffsets(myRundownSection));
            break;
          case EventType.InitRundown:
            ILoggerEx.Verbose(ourLogger, "InitRundown event arrived. Start reading rundown. on pid: {0}", myPid);
            break;
          case EventType.CompleteRundown:
            ILoggerEx.Verbose(ourLogger, "CompleteRundown event arrived. Stop processing rundown on pid: {0}", myPid);
            return ReadRundownStatus.Complete;
          case EventType.Finished:
            ILoggerEx.Verbose(ourLogger, "StreamingFinished event arrived. Terminating streaming lifetime. on pid: {0}",
              myPid);
            return ReadRundownStatus.Finished;
          default:
            // An unexpected event type throws out of the scheduled task and ends the whole
            // pipeline through the error path.
            throw new ArgumentOutOfRangeException(nameof(EventType), $"unknown EventType: {@event.Type}");
        }

        return ReadRundownStatus.MoreEvents;
      }

      ILoggerEx.Trace(ourLogger, "No rundown events arrived on pid: {0}", myPid);
      return ReadRundownStatus.NoEvents;
    }

    /// <summary>
    /// Clears the pending slot before reading the payload, so the next ReadRuntime call reads a
    /// fresh metadata event.
    /// </summary>
    private ReadRuntimeStatus ReadRuntimeMetadata(EventType @event)
    {
      myLastRuntimeMetadataEvent = null;
      switch (@event)
      {
        case EventType.ModuleLoad:
          OnModuleLoad.Fire(new ModuleLoad(myRuntimeMetadataSection));
          break;
        case EventType.MethodLoad:
          OnMethodLoad.Fire(new MethodLoad(myRuntimeMetadataSection));
          break;
        case EventType.MethodOffsets:
          OnMethodOffsets.Fire(new MethodOffsets(myRuntimeMetadataSection));
          break;
        case EventType.Finished:
          ILoggerEx.Verbose(ourLogger, "StreamingFinished event arrived. Terminating streaming lifetime. on pid: {0}",
            myPid);
          return ReadRuntimeStatus.Finished;
        default:
          throw new ArgumentOutOfRangeException();
      }

      return ReadRuntimeStatus.MoreEvents;
    }

    /// <summary>
    /// Both allocation variants read a call stack, in 32- or 64-bit form, followed by an allocation
    /// tick from the data section, in that order. The pending slot is cleared first.
    /// </summary>
    private ReadRuntimeStatus ReadRuntimeData(EventType @event)
    {
      myLastRuntimeDataEvent = null;
      switch (@event)
      {
        case EventType.GcAllocations32:
          OnCompoundAllocationTick.Fire(new CompoundAllocationTick(
            CallStack.Read32(myRuntimeDataSection, ref myStackCachedArray),
            new AllocationTick(myRuntimeDataSection, ref myBytesCache, ref myCharsCache)));
          break;
        case EventType.GcAllocations64:
          OnCompoundAllocationTick.Fire(new CompoundAllocationTick(
            CallStack.Read64(myRuntimeDataSection, ref myStackCachedArray),
            new AllocationTick(myRuntimeDataSection, ref myBytesCache, ref myCharsCache)));
          break;
        default:
          throw new ArgumentOutOfRangeException();
      }

      return ReadRuntimeStatus.MoreEvents;
    }

    /// <summary>
    /// Merges the two runtime streams by timestamp and consumes exactly one event per call. Both
    /// sections must have been created, because neither is null-checked. Example: pending metadata
    /// at 5 and data at 7 fires the metadata event; the data event stays pending and is compared
    /// with the next metadata event. On equal timestamps the data event goes first, because the
    /// comparison is strict.
    /// </summary>
    private ReadRuntimeStatus ReadRuntime()
    {
      if (!myLastRuntimeMetadataEvent.HasValue && myRuntimeMetadataSection.HasDataToRead)
        myLastRuntimeMetadataEvent = new Event(myRuntimeMetadataSection);

      if (!myLastRuntimeDataEvent.HasValue && myRuntimeDataSection.HasDataToRead)
        myLastRuntimeDataEvent = new Event(myRuntimeDataSection);

      if (!myLastRuntimeMetadataEvent.HasValue && myRuntimeMetadataSection.HasDataToRead)
        myLastRuntimeMetadataEvent = new Event(myRuntimeMetadataSection);

      if (myLastRuntimeMetadataEvent.HasValue && myLastRuntimeDataEvent.HasValue)
      {
        if (myLastRuntimeMetadataEvent.Value.Timestamp < myLastRuntimeDataEvent.Value.Timestamp)
          return ReadRuntimeMetadata(myLastRuntimeMetadataEvent.Value.Type);

        return ReadRuntimeData(myLastRuntimeDataEvent.Value.Type);
      }

      // When only one stream has a pending event, it is consumed without waiting for the other
      // stream.
      if (myLastRuntimeMetadataEvent.HasValue && !myLastRuntimeDataEvent.HasValue)
        return ReadRuntimeMetadata(myLastRuntimeMetadataEvent.Value.Type);

      if (!myLastRuntimeMetadataEvent.HasValue && myLastRuntimeDataEvent.HasValue)
        return ReadRuntimeData(myLastRuntimeDataEvent.Value.Type);

      ILoggerEx.Trace(ourLogger, "No events arrived on pid: {0}", myPid);
      return ReadRuntimeStatus.NoEvents;
    }
  }
}
