using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DPA.Plugin.Dal;
using DPA.Plugin.Model.Id;
using DocumentPosition = DPA.Plugin.Model.DocumentPosition;
using IssueType = DPA.Plugin.Model.IssueType;
using JetBrains.DPA.StorageReader;
using JetBrains.Host;
using Xunit;

namespace Tests.Dpa
{
  public class StorageTests
  {
    /// <summary>
    /// These are arbitrary bytes compared after reopening. The reader dumps them as hex "01020304".
    /// </summary>
    private static readonly byte[] ourChecksum = { 1, 2, 3, 4 };

    /// <summary>An issue allocating strings in Program.Main of App.dll, with its stack trace, occurrence and session.</summary>
    private static (IssueId Issue, IssueMatcherHash Hash, StackTraceId StackTrace, StackFrameId Frame) WriteIssue(DpaStorage storage, DateTime started)
    {
      StringId String(string value) => storage.Strings.PersistString(value).Id;
      var module = storage.Metadata.Modules.Persist(new Module(String("App.dll")));
      var nameParts = storage.Metadata.MethodNameParts.Persist(new MethodNameParts(String("App.Program"), String("Main"), String("void  (class System.String[])")));
      var method = storage.Metadata.Methods.Persist(new Method(nameParts, module));
      // ToArray hands the document its own copy, so ourChecksum stays as written for the
      // comparisons.
      var document = storage.Metadata.Documents.Persist(new Document(String("/src/App/Program.cs"), Guid.Empty, ourChecksum.ToArray()));
      var sequencePoint = storage.Metadata.SequencePoints.Persist(new SequencePoint(new DocumentPosition(3, 5, 3, 40), document));
      // IL offset 12 is read back by the reader as IlOffset "12".
      var frame = storage.Suspicions.StackFrames.Persist(new StackFrame(method, sequencePoint, 12));
      // The outer frame has no sequence point. It reads back as Empty, and the dump gives it no
      // SequencePoint element.
      var outerFrame = storage.Suspicions.StackFrames.Persist(new StackFrame(method, SequencePointId.Empty, 0));
      var stackTrace = storage.Suspicions.StackTraces.Persist(new StackTrace(new[] { frame, outerFrame }));
      var session = storage.Suspicions.Sessions.Persist(new SessionInfo(String("App"), String("/src/App/bin"), started));
      var occurrence = storage.Suspicions.Occurrences.Persist(new Occurrence(session, 60L << 20));
      // Any int serves as the hash. Lookups after reopening use the same value returned from here.
      var hash = new IssueMatcherHash(stackTrace.GetHashCode() * 31 + 7);
      // The process is registered here, so adding it again after reopening returns false.
      storage.Processes.TryAddProcessName(String("App"));
      return (storage.Issues.CreateIssue(new Issue(IssueType.Closure, occurrence, stackTrace, hash, String("System.String"))), hash, stackTrace, frame);
    }

    [Fact]
    public void WhatTheStorageWroteIsReadBackOnceTheDatabaseIsReopened()
    {
      using var solutionFolder = new TestSolution();
      using var host = DpaStorage.HostWithoutDpa();
      var solution = host.OpenSolution(solutionFolder.Folder);
      // A fixed UTC timestamp allows the session start to be compared exactly after the round
      // trip.
      var started = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
      (IssueId Issue, IssueMatcherHash Hash, StackTraceId StackTrace, StackFrameId Frame) written;
      StringId main;
      // Disposing closes the database, so the second instance reads only what was written to disk.
      using (var storage = new DpaStorage(host, solution))
      {
        written = WriteIssue(storage, started);
        main = storage.Strings.PersistString("Main").Id;
      }

      using (var storage = new DpaStorage(host, solution))
      {
        var issue = Assert.Single(storage.Issues.GetIssues(written.Hash));
        Assert.Equal(written.Issue, issue.Key);
        Assert.Equal(IssueType.Closure, issue.Value.Type);
        Assert.Equal("System.String", storage.Strings.LoadString(issue.Value.TypeName));
        var occurrence = storage.Suspicions.Occurrences.Load(issue.Value.LastOccurrenceId);
        Assert.Equal(60L << 20, occurrence.TotalAmount);
        Assert.Equal(started, storage.Suspicions.Sessions.Load(occurrence.SessionId).StartTimestamp);

        var frames = storage.Suspicions.StackTraces.Load(issue.Value.StacktraceId).StackFrames;
        Assert.Equal(written.Frame, frames[0]);
        var frame = storage.Suspicions.StackFrames.Load(frames[0]);
        Assert.Equal(SequencePointId.Empty, storage.Suspicions.StackFrames.Load(frames[1]).SequencePointId);
        var method = storage.Metadata.Methods.Load(frame.MethodId);
        Assert.Equal("Main", storage.Strings.LoadString(storage.Metadata.MethodNameParts.Load(method.NamePartsId).Name));
        Assert.Equal("App.dll", storage.Strings.LoadString(storage.Metadata.Modules.Load(method.ModuleId).NameId));
        var document = storage.Metadata.Documents.Load(storage.Metadata.SequencePoints.Load(frame.SequencePointId).DocumentId);
        Assert.Equal(ourChecksum, document.Checksum);

        // what is there already keeps its id, and new ids don't take the old ones
        Assert.Equal(main, storage.Strings.PersistString("Main").Id);
        // Persisting an equal stack trace returns the stored id instead of creating a new one.
        Assert.Equal(written.StackTrace, storage.Suspicions.StackTraces.Persist(new StackTrace(frames.ToArray())));
        Assert.Equal(frame.SequencePointId, storage.Metadata.SequencePoints.Persist(storage.Metadata.SequencePoints.Load(frame.SequencePointId)));
        // A new string must get an id past the stored ones, not reuse one of them.
        Assert.DoesNotContain(storage.Strings.PersistString("Program.Run").Id, new[] { main, issue.Value.TypeName });
        Assert.False(storage.Processes.TryAddProcessName(storage.Strings.PersistString("App").Id));
        Assert.Single(storage.Processes.GetLaunchedProcesses());
      }
    }

    [Fact]
    public void IssuesOfOneMatcherHashShareItsBucketUntilRemoved()
    {
      using var solutionFolder = new TestSolution();
      using var host = DpaStorage.HostWithoutDpa();
      using var storage = new DpaStorage(host, host.OpenSolution(solutionFolder.Folder));
      var first = WriteIssue(storage, DateTime.UtcNow);
      var issue = storage.Issues.GetIssue(first.Issue);
      var second = storage.Issues.CreateIssue(new Issue(IssueType.Loh, issue.LastOccurrenceId, issue.StacktraceId, first.Hash, issue.TypeName));

      // Issues sharing a hash are listed in creation order.
      Assert.Equal(new[] { first.Issue, second }, storage.Issues.GetIssues(first.Hash).Select(pair => pair.Key));
      storage.Issues.ExcludeIssue(first.Issue);
      // Removing an excluded issue also drops its exclusion, as the empty excluded list below
      // shows.
      storage.Issues.RemoveIssue(first.Hash, first.Issue);
      Assert.Equal(second, Assert.Single(storage.Issues.GetIssues(first.Hash)).Key);
      Assert.Empty(storage.Issues.GetExcludedIssues());
      storage.Issues.RemoveIssue(first.Hash, second);
      Assert.Empty(storage.Issues.GetIssues(first.Hash));
    }

    [Fact]
    public void CleaningTakesAwayTheMatchedEntriesAndTheirHashes()
    {
      using var solutionFolder = new TestSolution();
      using var host = DpaStorage.HostWithoutDpa();
      using var storage = new DpaStorage(host, host.OpenSolution(solutionFolder.Folder));
      var written = WriteIssue(storage, DateTime.UtcNow);
      var frames = storage.Suspicions.StackTraces.Load(written.StackTrace).StackFrames;
      var removed = new System.Collections.Generic.List<StackFrameId>();
      storage.Suspicions.StackFrames.OnRemoved.Advise(JetBrains.Lifetimes.Lifetime.Eternal, removed.Add);

      var visited = 0;
      // The predicate selects entries to remove: the outer frame goes and the written frame stays.
      // Both entries are visited.
      using (var enumerator = storage.Suspicions.StackFrames.GetCleaningEnumerator(id => id != written.Frame))
        while (enumerator.MoveNext()) visited++;

      Assert.Equal(2, visited);
      Assert.Equal(new[] { frames[1] }, removed);
      Assert.Equal(1, storage.Suspicions.StackFrames.Count);
      var outer = new StackFrame(storage.Suspicions.StackFrames.Load(written.Frame).MethodId, SequencePointId.Empty, 0);
      // Removal also drops the frame's hash entry, so an equal frame persisted again gets a new
      // id.
      Assert.NotEqual(frames[1], storage.Suspicions.StackFrames.Persist(outer));
    }

    [Fact]
    public void StorageReaderDumpsTheDatabaseWithTheIssuesExpanded()
    {
      using var solutionFolder = new TestSolution();
      using var host = DpaStorage.HostWithoutDpa();
      var solution = host.OpenSolution(solutionFolder.Folder);
      string database;
      using (var storage = new DpaStorage(host, solution))
      {
        var written = WriteIssue(storage, DateTime.UtcNow);
        var module = storage.Archive.CreateModuleInstance(new ModuleInstance(Guid.NewGuid(), storage.Strings.PersistString("App.dll").Id));
        var method = storage.Archive.CreateMethodInstance(new MethodInstance(storage.Strings.PersistString("App.Program").Id,
          storage.Strings.PersistString("Main").Id, module, new MethodBodyHash(0x1234)));
        // Id 987654321 was never created. The reader dumps it as "!Unresolved".
        storage.Archive.AddActiveIssue(written.Issue, new[] { method, new MethodInstanceId(987654321) });
        database = storage.Location.Directory.FullPath + ".00";
      }
      var xml = Path.Combine(solutionFolder.Folder, "dpa.xml");

      // The storage has been disposed at this point, so the reader opens a closed database.
      var (exitCode, output) = ProgramRun.Run(typeof(DpaMain).Assembly, $"\"{database}\" \"{xml}\"");

      Assert.True(exitCode == 0, output);
      var root = XElement.Load(xml);
      Assert.Contains(root.Element("Strings")!.Elements(), s => (string) s.Attribute("value") == "System.String");
      var configuration = root.Element("BuildConfigurations")!.Element("BuildConfiguration")!;
      Assert.Equal("Debug|AnyCPU", (string) configuration.Attribute("Name"));
      Assert.Equal(2, configuration.Element("StackFrames")!.Elements().Count());
      Assert.Equal("12", (string) configuration.Element("StackFrames")!.Elements().First().Attribute("IlOffset"));

      var issue = configuration.Element("ExpanedIssues")!.Element("Issue")!;
      Assert.Equal("Closure", (string) issue.Attribute("Type"));
      Assert.Equal("System.String", (string) issue.Element("TypeName")!.Attribute("String"));
      Assert.Equal((60L << 20).ToString(), (string) issue.Element("Suspicion")!.Attribute("TotalAmount"));
      Assert.NotNull(issue.Element("Suspicion")!.Element("Session")!.Attribute("StartTimestamp"));
      var frame = issue.Element("StackTrace")!.Elements("StackFrame").First();
      Assert.Equal("Main", (string) frame.Element("Method")!.Element("MethodNameParts")!.Element("Name")!.Attribute("String"));
      Assert.Equal("App.dll", (string) frame.Element("Method")!.Element("Module")!.Element("NameId")!.Attribute("String"));
      Assert.Equal("/src/App/Program.cs", (string) frame.Element("SequencePoint")!.Element("Document")!.Element("Url")!.Attribute("String"));
      Assert.Equal("01020304", (string) frame.Element("SequencePoint")!.Element("Document")!.Attribute("Checksum"));
      Assert.Null(issue.Element("StackTrace")!.Elements("StackFrame").Last().Element("SequencePoint"));

      var methods = configuration.Element("ExpanedActualIssues")!.Element("Issue")!.Elements("MethodInstance").ToList();
      Assert.Equal("App.dll", (string) methods[0].Element("ModuleInstance")!.Element("NameId")!.Attribute("String"));
      Assert.Equal("!Unresolved", methods[1].Value);
    }

    [Fact]
    public void StorageReaderWithoutArgumentsPrintsItsUsage()
    {
      var (exitCode, output) = ProgramRun.Run(typeof(DpaMain).Assembly, "");

      Assert.Equal(0, exitCode);
      // The usage text uses "\r\n" line breaks whatever the platform.
      Assert.Contains("Usage: \r\nJetBrains.DPA.StorageReader.exe <StoragePath> <XmlPath>", output);
    }
  }
}
