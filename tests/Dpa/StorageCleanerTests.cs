using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DPA.Plugin.Dal;
using DPA.Plugin.Dal.Storage.Impl.Cleaner;
using DPA.Plugin.Dal.Storage.Impl.Util;
using DPA.Plugin.Implementation;
using DPA.Plugin.Implementation.ActualIssuesService;
using DPA.Plugin.Implementation.Inspector.Inspections;
using DPA.Plugin.Implementation.SuspicionMatcherService;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Model.Id;
using JetBrains.Host;
using JetBrains.Lifetimes;
using Xunit;
using DocumentPosition = DPA.Plugin.Model.DocumentPosition;
using IssueType = DPA.Plugin.Model.IssueType;

namespace Tests.Dpa
{
  public class StorageCleanerTests
  {
    /// <summary>The thresholds that the user's settings would give (ThresholdSettings needs the settings store).</summary>
    private sealed class Thresholds : IInspectingRelevanceThreshold
    {
      /// <summary>
      /// Closure's threshold is 50 &lt;&lt; 20 = 52,428,800 bytes (50 MB). The 60 MB issue is over
      /// it, and every other amount in the test is far under. No other type has a threshold.
      /// </summary>
      public IReadOnlyDictionary<IssueType, long> GetAllocationTotalAmountThresholds() => new Dictionary<IssueType, long> { { IssueType.Closure, 50 << 20 } };
      public long? ResolveTreeThreshold => null;
      public int IssuesCount => 1000;
    }

    /// <summary>A stack trace of one frame, in a method, module and document of its own; with what it uses.</summary>
    private static object[] WriteStackTrace(DpaStorage storage, string name)
    {
      StringId String(string value) => storage.Strings.PersistString(value).Id;
      var module = storage.Metadata.Modules.Persist(new Module(String(name + ".dll")));
      var nameParts = storage.Metadata.MethodNameParts.Persist(new MethodNameParts(String(name), String("Run"), String("void  ()")));
      var method = storage.Metadata.Methods.Persist(new Method(nameParts, module));
      var document = storage.Metadata.Documents.Persist(new Document(String($"/src/{name}.cs"), Guid.Empty, new byte[] { 1 }));
      var sequencePoint = storage.Metadata.SequencePoints.Persist(new SequencePoint(new DocumentPosition(1, 1, 1, 20), document));
      var frame = storage.Suspicions.StackFrames.Persist(new StackFrame(method, sequencePoint, 0));
      // Element 0 is the stack trace, which WriteIssue casts. The rest are the entities expected
      // to be removed once only dropped issues used them.
      return new object[] { storage.Suspicions.StackTraces.Persist(new StackTrace(new[] { frame })), frame, method, module, nameParts, sequencePoint, document };
    }

    private static (IssueId Id, OccurrenceId Occurrence) WriteIssue(DpaStorage storage, object[] stackTrace, DateTime started, long amount)
    {
      var session = storage.Suspicions.Sessions.Persist(new SessionInfo(StringId.Empty, storage.Strings.PersistString("/src/App/bin").Id, started));
      var occurrence = storage.Suspicions.Occurrences.Persist(new Occurrence(session, amount));
      // Each amount in the test is distinct and fits an int, so every issue gets a hash of its
      // own.
      var hash = new IssueMatcherHash((int)amount);
      return (storage.Issues.CreateIssue(new Issue(IssueType.Closure, occurrence, (StackTraceId)stackTrace[0], hash, storage.Strings.PersistString("System.String").Id)), occurrence);
    }

    [Fact]
    public void CleanerDropsOutdatedIssuesPastItsAgeAndCountLimitsWithWhatOnlyTheyUsed()
    {
      using var solutionFolder = new TestSolution();
      using var host = DpaStorage.HostWithoutDpa();
      using var storage = new DpaStorage(host, host.OpenSolution(solutionFolder.Folder));
      var constants = new StorageCleanerConstants();
      var now = DateTime.UtcNow;

      // outdated issues: one older than the age limit, then one more than the count limit keeps (the first is dropped)
      var tooOldTrace = WriteStackTrace(storage, "TooOld");
      // One day past the store timeout puts it beyond the age limit, however few issues there are.
      var tooOld = WriteIssue(storage, tooOldTrace, now - constants.OutdatedIssuesStoreTimeout - TimeSpan.FromDays(1), 1);
      var firstTrace = WriteStackTrace(storage, "First");
      var first = WriteIssue(storage, firstTrace, now.AddDays(-1), 2);
      var trace = WriteStackTrace(storage, "App");
      // With `first`, this is one more outdated issue than the count limit keeps. The shared "App"
      // trace survives because the kept issues still use it.
      for (var i = 0; i < constants.MaxOutdatedIssuesCount; i++)
        WriteIssue(storage, trace, now.AddDays(-1), 10 + i);

      // actual issues, kept in the archive: one over the threshold, however old, and more under it than the limit
      var actualTrace = WriteStackTrace(storage, "Actual");
      var moduleInstance = storage.Archive.CreateModuleInstance(new ModuleInstance(Guid.NewGuid(), storage.Strings.PersistString("Actual.dll").Id));
      var methodInstance = storage.Archive.CreateMethodInstance(new MethodInstance(storage.Strings.PersistString("Actual").Id,
        storage.Strings.PersistString("Run").Id, moduleInstance, new MethodBodyHash(1)));
      // It is 100 days old but over the closure threshold, so it stays actual.
      var overThreshold = WriteIssue(storage, actualTrace, now.AddDays(-100), 60 << 20);
      // Amount 3 is the smallest under the threshold. With the range below, one issue too many
      // falls under the limit, so this one is dropped.
      var smallest = WriteIssue(storage, actualTrace, now, 3);
      var actual = new[] { overThreshold, smallest }.Concat(Enumerable.Range(0, constants.MaxActualIssuesUnderThresholdCount)
        .Select(i => WriteIssue(storage, actualTrace, now, 20_000 + i))).ToList();
      foreach (var issue in actual)
        storage.Archive.AddActiveIssue(issue.Id, new[] { methodInstance });

      var removed = new List<object>();
      // Every removal from the tracked storages is collected, keyed by its id object.
      void Track<TId, TValue>(IEntityStorage<TId, TValue> entities) where TId : struct => entities.OnRemoved.Advise(Lifetime.Eternal, id => removed.Add(id));
      Track(storage.Suspicions.Occurrences);
      Track(storage.Suspicions.StackTraces);
      Track(storage.Suspicions.StackFrames);
      Track(storage.Metadata.Methods);
      Track(storage.Metadata.Modules);
      Track(storage.Metadata.MethodNameParts);
      Track(storage.Metadata.SequencePoints);
      Track(storage.Metadata.Documents);

      // the build configuration's scope puts these together, loads the actual issues, then cleans
      var sessions = new SessionsControllerEvents(storage.Lifetime);
      var metadataCache = new MetadataCache(storage.Metadata, storage.Strings);
      var persistence = new IssuePersistenceHelper(storage.Issues, metadataCache, new SuspicionCache(metadataCache, storage.Suspicions, storage.Strings),
        storage.Suspicions, storage.Strings);
      var matcher = new SuspicionMatcherService(storage.Lifetime, storage.Issues, sessions, persistence);
      var actualIssues = new ActualIssuesService(storage.Lifetime, matcher, storage.Archive, sessions, storage.Strings, persistence);
      // Actual issues must be loaded before cleaning, since the cleaner decides against the loaded
      // set.
      actualIssues.LoadActualIssues(CancellationToken.None);
      var cleaner = new StorageCleaner(constants, storage.Issues, storage.Archive, storage.Suspicions, storage.Metadata, new Thresholds(), actualIssues, matcher);

      Assert.True(cleaner.Clean(CancellationToken.None));

      // Only the three dropped issues' occurrences and the entities of the two traces used solely
      // by dropped issues should go. The "Actual" and "App" traces remain in use.
      var expected = new object[] { tooOld.Occurrence, first.Occurrence, smallest.Occurrence }.Concat(tooOldTrace).Concat(firstTrace);
      // The type name keeps ids of different kinds with equal values apart. Sorting makes removal
      // order irrelevant.
      string Name(object id) => $"{id.GetType().Name} {id}";
      Assert.Equal(expected.Select(Name).OrderBy(name => name), removed.Select(Name).OrderBy(name => name));
      var issues = new List<IssueId>();
      using (var enumerator = storage.Issues.GetIssuesEnumerator())
        while (enumerator.MoveNext()) issues.Add(enumerator.CurrentKey);
      // Every outdated issue within the count limit is kept, plus every actual issue except
      // `smallest`.
      Assert.Equal(constants.MaxOutdatedIssuesCount + actual.Count - 1, issues.Count);
      Assert.DoesNotContain(smallest.Id, issues);
      Assert.Equal(actual.Count - 1, actualIssues.ActualIssues.Count);
      Assert.False(actualIssues.ActualIssues.ContainsKey(smallest.Id));
      Assert.True(actualIssues.ActualIssues.ContainsKey(overThreshold.Id));
      Assert.DoesNotContain(smallest.Id, storage.Archive.EnumerateActiveIssues().Select(pair => pair.Key));
      // The remaining active issues still point at the one method instance.
      Assert.Equal(methodInstance, storage.Archive.EnumerateActiveIssues().First().Value.Single());
    }
  }
}
