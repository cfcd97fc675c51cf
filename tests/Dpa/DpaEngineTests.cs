using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using DPA.Plugin.Assembler;
using DPA.Plugin.Dal;
using DPA.Plugin.EtwStreamingDal;
using DPA.Plugin.Implementation;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Interfaces.Services;
using DPA.Plugin.Model.Id;
using JetBrains.DataFlow;
using JetBrains.DPA.StorageReader;
using JetBrains.Application.ActivityTrackingNew;
using JetBrains.Host;
using DPA.Plugin.ShellComponents;
using JetBrains.Lifetimes;
using Xunit;
using Issue = DPA.Plugin.Model.Issue;
using StackFrame = DPA.Plugin.Dal.StackFrame;
using StackTrace = DPA.Plugin.Dal.StackTrace;
using IssueType = DPA.Plugin.Model.IssueType;
using BuildConfigurationInfo = DPA.Plugin.Model.BuildConfigurationInfo;

namespace Tests.Dpa
{
  /// <summary>
  /// Tests in this collection run one at a time, so no two DPA sessions overlap and every session a
  /// test sees is one it began.
  /// </summary>
  [Collection("DPA sessions")]
  public class DpaEngineTests
  {
    /// <summary>
    /// Null when the trace has no user frame, so an assertion on it fails instead of throwing.
    /// </summary>
    private static string FirstUserMethod(Issue issue) => issue.StackTrace.FirstUserFrame?.Method.NameParts.Name;

    [Fact]
    public async Task InitLoadsTheConfigurationsArchivedIssuesAndTheMutedOnes()
    {
      using var folder = new TestSolution();
      IssueId shown, muted;
      // The storage is written and disposed before DPA opens the same folder, so init can only
      // find what was written through it.
      using (var host = DpaStorage.HostWithoutDpa())
      using (var storage = new DpaStorage(host, host.OpenSolution(folder.Folder), DpaSolution.ConfigurationId))
      {
        shown = storage.WriteArchivedIssue("AllocateLargeArrays");
        muted = storage.WriteArchivedIssue("AllocateClosures");
        storage.Issues.ExcludeIssue(muted);
      }

      using var dpa = new DpaSolution(folder);
      await dpa.WhenIssuesReady();

      // The muted issue is loaded too, but only into the exclude service, never into the actual
      // issues.
      Assert.Equal(new[] { shown }, dpa.Issues.Select(issue => issue.IssueId));
      Assert.Equal(new[] { muted }, dpa.Build<IIssuesExcludeService>().ExcludedIssues.Keys);
      var info = new BuildConfigurationInfo { Identity = new BuildConfigurationId(DpaSolution.ConfigurationId) };
      // The cache goes by identity alone: this info has no name, yet it gives back the scope built
      // with one.
      Assert.Same(dpa.Configuration, dpa.Scope.GetBuildConfigurationCachedScope(info));
    }

    [Fact]
    public async Task AttachedProcessLeavesLohAndClosureIssuesThatTheStorageReaderDumps()
    {
      using var folder = new TestSolution();
      string storagePath;
      List<Issue> issues;
      using (var dpa = new DpaSolution(folder))
      {
        await dpa.WhenIssuesReady();
        // Taken before the run and checked after it, so this must be the collection the run adds
        // to.
        var launched = dpa.Build<ICompletionSource>().LaunchedProcesses;
        await dpa.RunAttached(DpaSampleProgram.Path);
        issues = dpa.Issues;
        storagePath = dpa.StoragePath;
        Assert.Equal(new[] { "Allocations.dll" }, launched);
        // Exactly one published suspicion is counted for the whole run.
        Assert.Equal(1, dpa.Host.Shell.GetComponent<UsageStatistics>().GetCount(DpaStatistics.GroupId, "Suspicion published"));
      }

      var loh = issues.Single(issue => issue.Type == IssueType.Loh);
      Assert.Equal("System.Byte[]", loh.AllocatedTypeName);
      Assert.Equal("AllocateLargeArrays", FirstUserMethod(loh));
      Assert.EndsWith("Allocations.cs", loh.StackTrace.FirstUserFrame.SequencePoint.Document.Url);
      Assert.Equal("AllocateClosures", FirstUserMethod(issues.Single(issue => issue.Type == IssueType.Closure)));

      var xml = Path.Combine(folder.Folder, "dpa.xml");
      // Paths are quoted because the test folders may hold spaces; the reader's output becomes the
      // failure message.
      var (exitCode, output) = ProgramRun.Run(typeof(DpaMain).Assembly, $"\"{storagePath}\" \"{xml}\"");
      Assert.True(exitCode == 0, output);
      var dumped = XElement.Load(xml).Element("BuildConfigurations")!.Element("BuildConfiguration")!.Element("ExpanedIssues")!.Elements("Issue").ToList();
      var dumpedLoh = dumped.Single(issue => (string) issue.Attribute("Type") == "Loh");
      Assert.Contains(dumpedLoh.Element("StackTrace")!.Elements("StackFrame"),
        frame => (string) frame.Element("Method")!.Element("MethodNameParts")!.Element("Name")!.Attribute("String") == "AllocateLargeArrays");
    }

    [Fact]
    public async Task StreamGivesTheRundownThenTheRuntimeEventsUntilTheProcessEnds()
    {
      using var dpa = new DpaSolution();
      await dpa.WhenIssuesReady();
      var events = new List<string>();
      var ticks = 0;
      // Continuations do not run inline inside the streaming handler that completes this.
      var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
      // Subscribed before the run, so the handlers are on the stream from its first event, the
      // rundown included.
      dpa.Build<ISessionsControllerFacade>().Sessions.AddRemove.Advise_Add(dpa.Lifetime, args =>
      {
        var stream = ((IEtwSession) args.Value).StreamingDataProvider;
        stream.OnMethodLoad.Advise(dpa.Lifetime, load => events.Add(load.Name));
        stream.OnModuleLoad.Advise(dpa.Lifetime, load => events.Add(Path.GetFileName(load.IlPath)));
        stream.RundownFinished.Advise(dpa.Lifetime, () => events.Add("rundown finished"));
        stream.OnCompoundAllocationTick.Advise(dpa.Lifetime, _ => ticks++);
        stream.StreamingFinished.Advise(dpa.Lifetime, () =>
        {
          events.Add("finished");
          finished.SetResult();
        });
      });

      await dpa.RunAttached(DpaSampleProgram.Path);
      // the session ends as its inspections finish, on the same signal: its handlers after theirs may still be running
      await finished.Task;

      // A missing event gives -1 and fails the range's lower bound, so these also prove the event
      // came. The module and Main are loaded before the attach, so they come in the rundown;
      // AllocateLargeArrays runs only after the input line.
      var rundownFinished = events.IndexOf("rundown finished");
      Assert.InRange(events.IndexOf("Allocations.dll"), 0, rundownFinished);
      Assert.InRange(events.IndexOf("Main"), 0, rundownFinished);
      Assert.True(events.IndexOf("AllocateLargeArrays") > rundownFinished);
      Assert.Equal("finished", events.Last());
      Assert.True(ticks > 1000, $"{ticks} allocation ticks");
    }

    [Fact]
    public async Task ChildProcessOfAWatchedProcessGetsASessionOfItsOwn()
    {
      using var dpa = new DpaSolution();
      await dpa.WhenIssuesReady();
      // The trailing exit keeps dotnet from being the last command, so sh forks it as a child
      // instead of replacing itself with it.
      var parent = Process.Start(new ProcessStartInfo("sh") { ArgumentList = { "-c", $"dotnet \"{DpaSampleProgram.Path}\" wait; exit" }, RedirectStandardInput = true, RedirectStandardOutput = true })!;
      // Asked for before the session starts, so the session's addition cannot be missed.
      var header = dpa.NextSessionHeader();

      await dpa.Configuration.StartSessionAsync(new ProcessInfo("/bin/sh", parent.Id), true, true, true);

      var child = DpaSampleProgram.ReadPid(parent);
      // The session watches sh, but its stream is the child's.
      Assert.Equal(child, (await header).ProcessId);
      // The sample waits for one input line before it allocates.
      parent.StandardInput.WriteLine();
      await parent.WaitForExitAsync();
      await dpa.WhenIssuesReady();
      Assert.Contains(dpa.Issues, issue => issue.Type == IssueType.Loh);
    }

    [Fact]
    public async Task DetachedSessionEndsBeforeTheProcessDoes()
    {
      using var dpa = new DpaSolution();
      await dpa.WhenIssuesReady();
      var program = DpaSampleProgram.Start(DpaSampleProgram.Path, new[] { "wait" });
      var header = dpa.NextSessionHeader();
      var sessionId = await dpa.Configuration.StartSessionAsync(new ProcessInfo(DpaSampleProgram.Path, DpaSampleProgram.ReadPid(program)), true, false, false);
      await header;

      await dpa.Configuration.DetachSessionAsync(sessionId);
      await dpa.WhenIssuesReady();
      program.StandardInput.WriteLine();
      await program.WaitForExitAsync();

      Assert.Empty(dpa.Build<ISessionsControllerFacade>().Sessions);
      // The program allocates only after the line is written, and that is after the detach, so
      // nothing is seen.
      Assert.Empty(dpa.Issues);
    }

    [Fact]
    public async Task ProcessThatAllocatesLittleLeavesNoIssues()
    {
      using var dpa = new DpaSolution();
      await dpa.WhenIssuesReady();
      // Quiet allocates too little to pass any threshold.
      await dpa.RunAttached(DpaSampleProgram.Path, "quiet");
      Assert.Empty(dpa.Issues);
    }

    [Fact]
    public async Task DebugInjectorStreamsTheProgramTheDebuggerWorkerStarts()
    {
      using var dpa = new DpaSolution();
      await dpa.WhenIssuesReady();
      var header = dpa.NextSessionHeader();
      var started = (await dpa.Configuration.TryStartSuspendedRunSessionAsync(new ProcessInfo(DpaSampleProgram.Path), false, true)).Value;
      // the worker and the injector in the injector's output folder, as they are deployed
      var injector = TestRunner.DataCollectorTests.Program("DpaDebugInjector", "JetBrains.DPA.DebugInjector.dll", "net10.0");
      var worker = Process.Start(new ProcessStartInfo("dotnet")
      {
        ArgumentList =
        {
          Path.Combine(Path.GetDirectoryName(injector)!, "DebuggerWorker.dll"), injector,
          started.Handle.Handle.ToString(), started.Handle.OwnerPid.ToString(), DpaSampleProgram.Path, "wait"
        },
        RedirectStandardInput = true, RedirectStandardOutput = true
      })!;

      // The pid line comes through the worker's output.
      Assert.Equal(DpaSampleProgram.ReadPid(worker), (await header).ProcessId);
      worker.StandardInput.WriteLine();
      await worker.WaitForExitAsync();
      await dpa.WhenIssuesReady();
      Assert.Equal(0, worker.ExitCode);
      Assert.Equal("AllocateLargeArrays", FirstUserMethod(dpa.Issues.Single(issue => issue.Type == IssueType.Loh)));
    }
  }
}
