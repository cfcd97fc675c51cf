/*
 * Turns process start and stop records from a memory-mapped streaming storage into signals.
 * StartProcessing opens the storage and passes its file handle to the session controller. It then
 * starts a background polling loop that waits 50 ms and schedules a pass calling Read until Read
 * returns false. Read first takes up any newly published sections and reads from the latest
 * section of type 4 as a chunked ring buffer. It then decodes at most one event per call. Two
 * lifetimes split teardown: processing is terminated before the data-access lifetime that owns the
 * mapped storage and sections.
 */
using System;
using System.Threading.Tasks;
using DPA.Plugin.EtwStreamingDal;
using DPA.Plugin.Implementation.Etw;
using DPA.Plugin.Implementation.Etw.ChunkedRingBufferStreamingSection;
using DPA.Plugin.Interfaces;
using JetBrains.Annotations;
using JetBrains.Common.MemoryMappedStorage;
using JetBrains.Common.Util.Tasks;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Logging = JetBrains.Util.Logging;

namespace DPA.Plugin.Implementation.Events
{
    [UsedImplicitly]
    public class ProcessesDataProvider : IProcessesDataProvider
    {
        private static readonly ILogger ourLogger = Logging.Logger.GetLogger<ProcessesDataProvider>();
        /// <summary>
        /// Sleep between drain passes; a burst of events is drained within one scheduled pass, and
        /// the next pass starts at least 50 ms later.
        /// </summary>
        private static readonly TimeSpan ourIdleInterval = TimeSpan.FromMilliseconds(50);

        private readonly Lifetime myLifetime;
        [NotNull] private readonly IDpaSessionController myEtwSessionController;
        [NotNull] private readonly ITaskScheduler myTaskScheduler;
        private IMemoryMappedStorage myStorage;

        /// <summary>
        /// Owns the storage, every mapped section and the ring buffer reader.
        /// </summary>
        private readonly Lifetime myDataAccessLifetime;

        /// <summary>
        /// Its token cancels both the delay and the scheduled read pass.
        /// </summary>
        private readonly AsyncLifetime myProcessingLifetime;
        private ISectionsEnumerator mySectionsEnumerator;

        /// <summary>
        /// Null until a section of type 4 has been seen; replaced by each later one.
        /// </summary>
        private IStreamSection mySection;

        
        public ProcessesDataProvider(Lifetime lifetime, [NotNull] IDpaSessionController etwSessionController, [NotNull] ITaskScheduler taskScheduler)
        {
            myLifetime = lifetime;
            myEtwSessionController = etwSessionController ?? throw new ArgumentNullException(nameof(etwSessionController));
            myTaskScheduler = taskScheduler ?? throw new ArgumentNullException(nameof(taskScheduler));

            OnProcessStart = new Signal<ProcessStart>(lifetime, "OnProcessStart");
            OnProcessStop = new Signal<ProcessStop>(lifetime, "OnProcessStop");

            var dataAccessLifetimeDefinition = new LifetimeDefinition();
            var processingLifetimeDefinition = new LifetimeDefinition();

            // Processing ends first so no read pass keeps using sections after data access has
            // been torn down.
            lifetime.OnTermination(() =>
            {
                ourLogger.Verbose("Lifetime is terminating");
                processingLifetimeDefinition.Terminate();
                dataAccessLifetimeDefinition.Terminate();
                ourLogger.Verbose("Lifetime is terminated");
            });
            
            myDataAccessLifetime = dataAccessLifetimeDefinition.Lifetime;
            myProcessingLifetime = new AsyncLifetime(processingLifetimeDefinition.Lifetime, "etw processes processing lifetime");
        }

        private IStreamingStorage OpenStreaming()
        {
            var storage = new StreamingStorage(myDataAccessLifetime);

            ourLogger.Verbose("Attaching streaming {0}", storage.StorageFileHandle);
            myStorage = MemoryMappedStorageFactory.OpenReadWrite(myDataAccessLifetime, storage.StorageFileHandle, 0);
            // The first section found is opened and its own enumerator is kept for the data-access
            // lifetime, while the initial enumerator lives only for this temporary lifetime.
            Lifetime.Using(discoverLifetime =>
            {
                var initialSections = myStorage.LoadSections(discoverLifetime);
                initialSections.MoveNext();
                var section = initialSections.Current.CreateSection(myDataAccessLifetime);
                mySectionsEnumerator = section.LoadSections(myDataAccessLifetime);
            });
            return storage;
        }

        private async Task HandleStreamingAsync()
        {
            ourLogger.Verbose("HandleStreaming");

            try
            {
                while (myProcessingLifetime.Instance.IsAlive)
                {
                    await Task.Delay(ourIdleInterval, myProcessingLifetime.Token).ConfigureAwait(false);
                    // A pass ends when Read finds nothing to read or no section yet, or when the
                    // processing lifetime is cancelled.
                    await myTaskScheduler.Schedule(myProcessingLifetime, cancellationToken =>
                    {
                        while (!cancellationToken.IsCancellationRequested)
                        {
                            if (!Read())
                                break;
                        }
                    }).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the delay or the scheduler is how the loop normally ends once
                // the processing lifetime terminates.
                ourLogger.Trace("Operation canceled");
            }
            catch (Exception ex)
            {
                // Other errors are logged and rethrown, ending the loop with a faulted task.
                ourLogger.Error(ex);
                throw;
            }

            ourLogger.Verbose("HandleStreamingAsync finished");
        }

        public void StartProcessing()
        {
            var storage = OpenStreaming();
            // The controller's process session is bound to the provider's own lifetime.
            myEtwSessionController.CreateProcessSession(myLifetime, storage.StorageFileHandle);
            // The loop continues in the background and StartProcessing returns without waiting for
            // it.
            HandleStreamingAsync();
        }

        public ISignal<ProcessStart> OnProcessStart { get; }
        public ISignal<ProcessStop> OnProcessStop { get; }

        private void UpdateSectionEnumerators()
        {
            // Advances only over sections published since the previous call; when several have
            // type 4, the last one becomes mySection.
            while (mySectionsEnumerator.MoveNext())
            {
                var memoryMappedSection = mySectionsEnumerator.Current.CreateSection(myDataAccessLifetime);
                if (mySectionsEnumerator.Current.Type == 4)
                {
                    mySection = new StreamChunkedRingBufferSection(myDataAccessLifetime, memoryMappedSection);
                }
            }
        }

        private bool Read()
        {
            UpdateSectionEnumerators();

            if (mySection == null)
            {
                ourLogger.Trace("mySection == null");
                return false;
            }

            // Each call handles at most one event, and returning true makes the scheduled pass
            // call Read again.
            if (mySection.HasDataToRead)
            {
                var @event = new Event(mySection);

                switch (@event.Type)
                {
                    case EventType.ProcessStart:
                        OnProcessStart.Fire(new ProcessStart(mySection));
                        break;
                    case EventType.ProcessStop:
                        OnProcessStop.Fire(new ProcessStop(mySection));
                        break;
                    case EventType.Finished:
                        // Finished raises no signal but still counts as an event read, so draining
                        // continues.
                        break;
                    default:
                        // An unknown event type throws out of the scheduled pass, which ends the
                        // polling loop through the rethrow in HandleStreamingAsync.
                        throw new ArgumentOutOfRangeException();
                }

                ourLogger.Trace("New event arrived");
                return true;
            }

            return false;
        }
    }
}
