/*
 * Relays issue add/remove notifications from the ready-issues provider into an observable
 * dictionary of active issues. Added issues are dropped when a user-code stack frame resolves to a
 * member with a SuppressMessage attribute whose DPA category, check ID and optional MessageId
 * filters match the issue. Each notification enqueues the event on a shared queue and pings a
 * processing actor. That actor drains the queue on the PSI committed-documents background
 * scheduler and forwards results to a UI actor, which writes the dictionary on the main thread.
 * Reanalyze starts a new lifetime, clears the dictionary and resubscribes, while the method lookup
 * caches persist across runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DPA.Plugin.Implementation.Highlightings;
using static DPA.Plugin.Implementation.Highlightings.Inspections;
using DPA.Plugin.Implementation.Util;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Interfaces.Services;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Collections.Viewable;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util.Metadata.Navigation;
using JetBrains.Common.Util.Navigation;
using JetBrains.DataFlow;
using JetBrains.DotTrace.Dal.Timeline.NewMetadata.Navigation;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Reader.API;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Caches;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.Pointers;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Logging;
using StackFrame = DPA.Plugin.Model.StackFrame;

namespace DPA.Plugin.Implementation
{
  [UsedImplicitly]
  public class CodebaseFilterService : ICodebaseFilterService
  {
    public static readonly IClrTypeName SuppressMessageAttribute = JetBrains.ReSharper.Intentions.CSharp.DisableWarning.DisableBySuppressMessageHelper.SuppressMessageAttributeFqn;
    /// <summary>
    /// The first positional argument of a SuppressMessage attribute must equal this exact string
    /// for the attribute to suppress anything.
    /// </summary>
    public static readonly string DpaCategory = "ReSharper.DPA";
    [NotNull] private readonly IReadyIssuesProvider myActualIssuesService;
    [NotNull] private readonly IDictionaryEvents<IssueId, Issue> myActiveIssues;
    [NotNull] private readonly ISolution mySolution;
    [NotNull] private readonly IShellLocks myLocks;
    [NotNull] private readonly SequentialLifetimes myLifetimeRow;
    [NotNull] private readonly IModuleReferenceResolveContext myModuleReferenceResolveContext;
    /// <summary>
    /// Keyed by method ID, so equal IDs share one entry. Entries are never removed here, so they
    /// survive Reanalyze. A stored container may be null.
    /// </summary>
    [NotNull] private readonly ConcurrentDictionary<Method, NavigationInfoContainer> myMethodToNavigationInfo = new ConcurrentDictionary<Method, NavigationInfoContainer>(Method.ByMethodIdComparer);
    /// <summary>
    /// Null values mark methods that could not be resolved. The update delegate in
    /// GetDeclaredElement retries those on the next lookup.
    /// </summary>
    [NotNull] private readonly ConcurrentDictionary<Method, IDeclaredElementPointer<IDeclaredElement>?> myMethodToDeclaredElement = new ConcurrentDictionary<Method, IDeclaredElementPointer<IDeclaredElement>?>(Method.ByMethodIdComparer);
    [NotNull] private readonly ILogger myLogger = JetBrains.Util.Logging.Logger.GetLogger<CodebaseFilterService>();
    [NotNull] private readonly IAsyncDataController<ProcessingState> myProcessingState = DataProviders.CreateAsync(ProcessingState.Ready);

    public CodebaseFilterService(Lifetime lifetime, [NotNull] IReadyIssuesProvider actualIssuesService, IShellLocks locks, ISolution solution)
    {
      myActiveIssues = new DictionaryEvents<IssueId, Issue>(lifetime, "CodebaseFilterService");
      myActualIssuesService = actualIssuesService;
      myLocks = locks;
      mySolution = solution;
      // Subscribers see the state on the main thread with updates deferred by 200 ms rather than
      // the raw controller value.
      State = myProcessingState.SwitchToMainThread().DeferUpdate(200.Milliseconds());
      // Each Next() call terminates the previous lifetime, which ends the old subscription and
      // both actors created for it.
      myLifetimeRow = new SequentialLifetimes(lifetime.CreateNested().Lifetime);
      myModuleReferenceResolveContext = UniversalModuleReferenceContext.Instance;
      // Resubscribe asserts the main thread, so the service must be constructed there.
      Resubscribe(myLifetimeRow.Next());
    }

    public IDictionaryEvents<IssueId, Issue> ActiveIssues => myActiveIssues;
    public IDataProvider<ProcessingState> State { get; }

    /// <summary>
    /// Each notification sends a new Frame, but all frames from one subscription point at the same
    /// queue. One drain can therefore handle events from several notifications, and later frames
    /// may find the queue empty and return at once.
    /// </summary>
    private class Frame
    {
      public readonly ConcurrentQueue<(AddRemove, Issue)> EventsToProcess;
      public readonly ISendChannel<(AddRemove, Issue)> UIQueue;

      public Frame(ConcurrentQueue<(AddRemove, Issue)> eventsToProcess, ISendChannel<(AddRemove, Issue)> uiQueue)
      {
        EventsToProcess = eventsToProcess;
        UIQueue = uiQueue;
      }
    }

    public void Reanalyze()
    {
      myLogger.Trace("Reanalyze");
      // The old subscription ends before the clear is queued, so its actors stop feeding the
      // dictionary.
      var lifetime = myLifetimeRow.Next();
      Clear(lifetime);
      Resubscribe(lifetime);
    }

    private void Clear(Lifetime lifetime)
    {
      // The clear is queued on the main thread, where the UI actor also writes. It is dropped if
      // the new lifetime ends first.
      myLocks.ExecuteOrQueueEx(lifetime, "Reanalyze.Clear", () =>
      {
        myLogger.Trace("Clear");
        myActiveIssues.Clear();
      });
    }

    private void Resubscribe(Lifetime lifetime)
    {
      myLocks.AssertMainThread();
      myLogger.Trace("Resubscribe");

      // Applies processed events on the main thread. Apart from Clear, this is the only code that
      // writes myActiveIssues.
      var uiActor = new Actor<(AddRemove, Issue)>("CodebaseFilterService.UpdateUI", lifetime, @event =>
        {
          var (addRemove, element) = @event;
          switch (addRemove)
          {
            case AddRemove.Add:
              myActiveIssues.Add(element.IssueId, element);
              break;
            case AddRemove.Remove:
              // Removal tolerates issues that were never added, such as suppressed ones.
              myActiveIssues.RemoveIfExist(element.IssueId, element);
              break;
          }
        },
        myLocks.Tasks.UnguardedMainThreadScheduler);

      var processingActor = OnCommitBackgroundReadLockRetryingActor(lifetime);

      // A fresh queue per subscription means events left unprocessed in the old queue are
      // discarded after Reanalyze.
      var eventsToProcess = new ConcurrentQueue<(AddRemove, Issue)>();
      myActualIssuesService.ActualIssues.AddRemove.Advise(lifetime, args =>
      {
        myLogger.Trace("Advise {0}, Ack: {1}, IssueId: {2}", args.Action, args.IsAcknowledging, args.Value.Key);
        eventsToProcess.Enqueue((args.Action, args.Value.Value));
        processingActor.SendAsync(new Frame(eventsToProcess, uiActor));
      });
    }

    /// <summary>
    /// Builds the actor that runs ProcessQueue on the PSI scheduler that runs work after commit
    /// under a background read lock.
    /// </summary>
    private Actor<Frame> OnCommitBackgroundReadLockRetryingActor(Lifetime lifetime)
    {
      Actor<Frame> thisActor = null;
      var actor = new Actor<Frame>("ProcessingActor", lifetime, state =>
        {
          ProcessQueue(state.EventsToProcess, state.UIQueue);
          return Task.CompletedTask;
        },
        mySolution.GetPsiServices().Files.OnCommitBackgroundReadLockScheduler);
      thisActor = actor;
      return actor;
    }

    private void ProcessQueue(ConcurrentQueue<(AddRemove, Issue)> eventsToProcess, ISendChannel<(AddRemove, Issue)> uiActor)
    {
      // Precondition: the PSI scheduler guarantees committed documents, so suppression checks see
      // current source.
      mySolution.GetPsiServices().Files.AssertAllDocumentAreCommitted();
      if (eventsToProcess.Count == 0)
        return;

      // Computed once per drain: the short names of members that carry an attribute with
      // SuppressMessage's short name.
      var memberNamesWithIgnoreAttribute = mySolution.GetMembersByAttributeName(SuppressMessageAttribute.ShortName).AsSet();

      while (true)
      {
        // Throws if the activity is interrupted. Because the current event is only peeked, it
        // stays queued and is handled on the next run.
        InterruptableActivityCookie.CheckAndThrow();

        // An empty queue ends the drain. The state flips to Ready only here, never while events
        // remain.
        if (!eventsToProcess.TryPeek(out var nextEvent))
        {
          if (myProcessingState.Value != ProcessingState.Ready)
          {
            myProcessingState.Value = ProcessingState.Ready;
            myLogger.Trace("{0}: {1}", nameof(myProcessingState), myProcessingState.Value);
            myLogger.Trace("{0}.Count: {1}", nameof(myMethodToDeclaredElement), myMethodToDeclaredElement.Count);
          }

          return;
        }

        if (myProcessingState.Value != ProcessingState.Processing)
        {
          myProcessingState.Value = ProcessingState.Processing;
          myLogger.Trace("{0}: {1}, {2}: {3}", nameof(myProcessingState), myProcessingState.Value, nameof(eventsToProcess), eventsToProcess.Count);
        }

        ProcessIssueEvent(nextEvent, memberNamesWithIgnoreAttribute, uiActor);
        // The event is dequeued only after it has been processed. With this actor as the queue's
        // only consumer, the dequeued item is the one peeked.
        eventsToProcess.TryDequeue(out _);
      }
    }

    private void ProcessIssueEvent((AddRemove action, Issue issue) nextEvent, ISet<string> memberNamesWithIgnoreAttribute, ISendChannel<(AddRemove, Issue)> uiActor)
    {
      var (action, issue) = nextEvent;
      myLogger.Trace("{0} {1} IssueId: {2}", nameof(ProcessIssueEvent), action, issue.IssueId);

      switch (action)
      {
        case AddRemove.Add:
          {
            // Do not suppress before initial analysis performed
            if (memberNamesWithIgnoreAttribute.Count == 0)
            {
              // Sending without checking also skips all declared-element resolution while no
              // member in the solution carries the attribute.
              uiActor.SendAsync((AddRemove.Add, issue));
            }
            else
            {
              var isSuppressed = IssueIsSuppressed(issue, memberNamesWithIgnoreAttribute);
              myLogger.Trace("{0}: {1}, IssueId: {2}", nameof(IssueIsSuppressed), isSuppressed, issue.IssueId);
              if (!isSuppressed)
              {
                uiActor.SendAsync((AddRemove.Add, issue));
              }
            }

            break;
          }
        case AddRemove.Remove:
          // Removals are always forwarded, whether or not the matching add was suppressed.
          uiActor.SendAsync((AddRemove.Remove, issue));
          break;

        default:
          throw new ArgumentOutOfRangeException();
      }
    }

    /// <summary>
    /// Walks the non-null user-code frames of the issue's stack trace. It returns true at the first
    /// frame whose resolved member carries a matching DPA suppression.
    /// </summary>
    private bool IssueIsSuppressed(Issue issue, ISet<string> memberNamesWithIgnoreAttribute)
    {
      // MemberNamesWithIgnoreAttribute doesn't include namespaces or types
      foreach (var stackFrame in issue.StackTrace.StackFrames.Where(sf => sf != null && sf.IsUserCode))
      {
        // Filter each StackFrame, but not current StackTrace
        // We cannot filter StackTrace since if Suppress applied for some caller, then exception prefixLength in StackTrace will be changed
        // So the same performance issue will be grouped in a number of issues with different stacktrace even it has the same Suppress attribute
        if (IsConstructorFrame(stackFrame.Method.NameParts.Name) || memberNamesWithIgnoreAttribute.Contains(stackFrame.Method.NameParts.Name))
        {
          // The cheap name check limits expensive resolution to constructors, whose metadata names
          // never appear in the member-name set, and to names that carry the attribute somewhere.
          var method = stackFrame.Method;
          if (GetDeclaredElement(method) is IAttributesOwner attributesOwner)
          {
            using (CompilationContextCookie.GetOrCreate(myModuleReferenceResolveContext))
            {
              // Only attributes declared on the member itself count, not those on its containing
              // type or on base members.
              var attributes = attributesOwner.GetAttributeInstances(SuppressMessageAttribute, AttributesSource.Self);
              foreach (var attribute in attributes)
              {
                if (SuppressedByAttributeFilter(issue, attribute))
                {
                  return true;
                }
              }
            }
          }
        }
      }

      return false;
    }

    private static bool SuppressedByAttributeFilter(Issue issue, IAttributeInstance attribute)
    {
      // Reads positional arguments 0 and 1 as category and check ID. Any non-constant or
      // non-string argument means the attribute does not suppress.
      var categoryArgument = attribute.PositionParameter(0);
      if (!categoryArgument.IsConstant)
      {
        return false;
      }

      var categoryValue = categoryArgument.ConstantValue;
      if (!categoryValue.IsString() || (string) categoryValue.Value != DpaCategory)
      {
        return false;
      }

      var checkIdArgument = attribute.PositionParameter(1);
      if (!checkIdArgument.IsConstant)
      {
        return false;
      }

      var checkIdValue = checkIdArgument.ConstantValue;
      // The check ID must start with "DPA", for example "DPAxxxx: description".
      if (!checkIdValue.IsString() || checkIdValue.Value == null || !((string) checkIdValue.Value).StartsWith("DPA"))
      {
        return false;
      }

      var checkId = (string) checkIdValue.Value;
      // MessageId is optional. When it is absent, non-constant or not a string, it becomes null,
      // which means no extra filter.
      var messageIdArgument = attribute.NamedParameter("MessageId");
      var messageIdValue = messageIdArgument.IsConstant ? messageIdArgument.ConstantValue : null;
      var messageId = messageIdValue != null && messageIdValue.IsString() ? (string) messageIdValue.Value : null;

      return SuppressedByAttributeFilter(issue, checkId, messageId);
    }

    public static bool SuppressedByAttributeFilter(Issue issue, string checkId, string messageId)
    {
      // The inspection ID is the text before the first colon. "ABC: text" gives "ABC", and a check
      // ID with no colon is used whole.
      var index = checkId.IndexOf(":", StringComparison.InvariantCulture);
      var inspectionId = index >= 0 ? checkId.Substring(0, index) : checkId;
      var type = TraverseTree(Inspections.All).FirstOrDefault(n => n.Key == inspectionId);
      if (type == null) return false;

      // Maps every node TraverseTree yields from the matched node to its issue type, dropping
      // nodes with no mapping in IssueTypeToKey. A group key therefore suppresses every issue type
      // mapped beneath it.
      var suppressedIssueTypes = TraverseTree(type)
        .Select(n => (IssueType?) (IssueTypeToKey.TryGetLeftByRight(n.Key, out var issueType) ? issueType : null))
        .WhereNotNull()
        .Select(it => it.Value)
        .ToArray();

      // Suppression requires the issue type to match and the MessageId filter to pass.
      return SuppressedByCheckIdFilter(issue, suppressedIssueTypes) && SuppressedByMessageIdFilter(issue, messageId);
    }

    private static bool SuppressedByMessageIdFilter(Issue issue, string messageId)
    {
      // A null MessageId places no restriction.
      if (messageId == null) return true;

      bool? suppressedByType = null;
      bool? suppressedBySize = null;
      // Example: "type: System.String; size: 1KB" splits into "type: System.String" and " size:
      // 1KB". After trimming and splitting on ':', these give the name "type" with the value
      // "System.String", and the name "size" with "1KB". Items without exactly one colon are
      // skipped, and so are unknown names. The name itself is not trimmed, so "type :x" is
      // ignored.
      var messageIdItems = messageId.Split(';');

      foreach (var parameter in messageIdItems)
      {
        if (parameter.IsNullOrEmpty()) continue;

        var parameters = parameter.Trim().Split(':');

        if (parameters.Length != 2)
        {
          continue;
        }

        var filterName = parameters[0];
        var filterValue = parameters[1].TrimStart();

        switch (filterName)
        {
          case "type":
            // Each filter is tri-state: null means no filter of that kind was given, false means
            // filters were given but none matched yet, and true means one matched. Several type
            // entries are OR-ed, so "type: A; type: B" matches either type.
            suppressedByType ??= false;
            if (suppressedByType == false && SuppressedByAllocationTypeFilter(issue, filterValue))
            {
              suppressedByType = true;
            }

            break;
          case "size":
            suppressedBySize ??= false;
            if (suppressedBySize == false && SuppressedBySizeFilter(issue, filterValue))
            {
              suppressedBySize = true;
            }

            break;
        }
      }

      // Type and size filters combine with AND, and an absent kind does not block suppression.
      return suppressedByType != false && suppressedBySize != false;
    }

    private static bool SuppressedByCheckIdFilter(Issue issue, IssueType[] suppressedIssueTypes)
    {
      return suppressedIssueTypes.Contains(issue.Type);
    }

    private static bool SuppressedBySizeFilter(Issue issue, string sizeFilterValue)
    {
      // An unparseable size becomes 0, so only issues with a total amount of 0 or less are
      // suppressed. Otherwise an issue is suppressed when its total is at or below the limit, so
      // "1KB" suppresses totals up to that byte count.
      var maxSize = SizeConverter.TryParseBytes(sizeFilterValue).GetValueOrDefault();
      return issue.Occurrence.TotalAmount <= maxSize;
    }

    private static bool SuppressedByAllocationTypeFilter(Issue issue, string typeFilterValue)
    {
      // Exact, case-sensitive comparison with the allocated type name.
      return issue.AllocatedTypeName == typeFilterValue;
    }

    private bool IsConstructorFrame(string methodName)
    {
      // These are the metadata names of instance and static constructors.
      return methodName == ".ctor" || methodName == ".cctor";
    }

    [CanBeNull]
    private NavigationInfoContainer GetNavigationInfo(Method method)
    {
      // Under concurrent calls, GetOrAdd may run the factory more than once, but only one result
      // is stored.
      return myMethodToNavigationInfo.GetOrAdd(method, m =>
      {
        var nameParts = m.NameParts;

        return myLogger.Catch(() =>
        {
          var callTreeInfo = ETWNavigation.BuildCallTreeNavigationInfoFromETW(nameParts.Name, nameParts.NamespaceAndType, nameParts.EtwSignature);
          return NavigationInfoContainerBuilder.Build(callTreeInfo);
        });
      });
    }

    [CanBeNull]
    private IDeclaredElement GetDeclaredElement(Method method)
    {
      // A first lookup resolves and stores a pointer. Later lookups keep a stored pointer and
      // retry resolution only when the stored value is null.
      var elementPointer = myMethodToDeclaredElement.AddOrUpdate(method, m =>
        {
          var declaredElement = TryFindDeclaredElement(method);
          return declaredElement?.CreateElementPointer();
        }, (_, elementPointer) =>
        {
          elementPointer ??= TryFindDeclaredElement(method)?.CreateElementPointer();
          return elementPointer;
        });

      // The element is re-resolved from the pointer on each call, so a member deleted since
      // caching yields null.
      return elementPointer?.FindDeclaredElement();
    }

    [CanBeNull]
    private IDeclaredElement TryFindDeclaredElement(Method method)
    {
      var navigationInfoContainer = GetNavigationInfo(method);

      if (navigationInfoContainer == null)
      {
        return null;
      }

      IEnumerable<IDeclaredElement> declaredElements;

      using (CompilationContextCookie.GetOrCreate(myModuleReferenceResolveContext))
      {
        declaredElements = PsiNavigationHelper.GetDeclaredElementsByNavigationInfo(mySolution, navigationInfoContainer, false);
      }

      // Only an unambiguous match is used. Zero or several candidates, such as ambiguous
      // overloads, give null, so the frame cannot suppress the issue.
      var result = declaredElements.SingleItem();

      if (result == null)
      {
        myLogger.Warn("{0} have {1} matching declared elements, assuming it is not ignored", method.NameParts, declaredElements.Count());
        return null;
      }

      return result;
    }
  }
}
