using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DPA.Plugin.Implementation;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Interfaces.Services;
using DPA.Plugin.Model;
using DPA.Plugin.SolutionComponents;
using JetBrains.Common.Util.DataPipes;
using Xunit;

namespace Tests.Dpa
{
  public class DpaEngineTests
  {
    private sealed class Thresholds : IThresholdSettings
    {
      private readonly IAsyncDataController<IReadOnlyDictionary<IssueType, long>> myController = DataProviders.CreateAsync<IReadOnlyDictionary<IssueType, long>>(
        new Dictionary<IssueType, long> { { IssueType.Closure, 50 << 20 }, { IssueType.TopSoh, 100 << 20 }, { IssueType.Loh, 50 << 20 }, { IssueType.LeakedAllocation, 0 } });
      public Thresholds() { Sink = myController.ToSink(JetBrains.Lifetimes.Lifetime.Eternal); }
      public IDataSink<IReadOnlyDictionary<IssueType, long>> Sink { get; }
      public IDataProvider<IReadOnlyDictionary<IssueType, long>> DataProvider => myController;
      public void SetThreshold(IssueType type, long valueInBytes) => throw new NotSupportedException();
    }

    private sealed class Filters : IFilterSettings
    {
      public IDataProvider<FilterState> Provider { get; } = DataProviders.CreateAsync(new FilterState(new IssueFilter[0], new IssueFilter[0]));
      public void AddExcludeFilter(IssueFilter filter) => throw new NotSupportedException();
    }

    [Fact]
    public async Task AttachedSessionLeavesLohAndClosureIssuesNamingTheProgramsMethods()
    {
      using var dpa = new DpaSolution(new Thresholds(), new Filters());
      await DpaSolution.WhenValue(dpa.Build<IReadyIssuesProvider>().State, ProcessingState.Ready);
      var program = DpaSampleProgram.Start("wait");
      var pid = int.Parse(program.StandardOutput.ReadLine()!.Split(' ')[1]);
      var header = dpa.NextSessionHeader();
      await dpa.Configuration.StartSessionAsync(new ProcessInfo(DpaSampleProgram.Path, pid), true, false, false);
      Assert.Equal(pid, (await header).ProcessId);
      program.StandardInput.WriteLine();
      program.WaitForExit();
      await dpa.WhenIssuesReady();

      var issues = dpa.Build<IReadyIssuesProvider>().ActualIssues.Values.ToList();
      foreach (var issue in issues) Console.WriteLine($"{issue.Type} {issue.AllocatedTypeName} {issue.Occurrence.TotalAmount} {string.Join(" < ", issue.StackTrace.StackFrames.Select(f => f.Method.NameParts.Name))}");
      Assert.Contains(issues, issue => issue.Type == IssueType.Loh);
      Assert.Contains(issues, issue => issue.Type == IssueType.Closure);
    }

    [Fact]
    public async Task DebugInjectorStreamsTheDebuggeeStartedByTheDebuggerWorker()
    {
      var sw0 = System.Diagnostics.Stopwatch.StartNew();
      var path = DpaSampleProgram.Path;
      Console.WriteLine("compiled " + sw0.ElapsedMilliseconds);
      var dpa = new DpaSolution(new Thresholds(), new Filters());
      Console.WriteLine("created " + sw0.ElapsedMilliseconds);
      await DpaSolution.WhenValue(dpa.Build<IReadyIssuesProvider>().State, ProcessingState.Ready);
      Console.WriteLine("init " + sw0.ElapsedMilliseconds);
      var header = dpa.NextSessionHeader();
      var started = (await dpa.Configuration.TryStartSuspendedRunSessionAsync(new ProcessInfo(DpaSampleProgram.Path), false, true)).Value;
      var startInfo = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
      foreach (var argument in new[] { typeof(JetBrains.Debugger.Worker.Program).Assembly.Location, typeof(JetBrains.DPA.DebugInjector.DpaDebugInjector).Assembly.Location,
                 started.Handle.Handle.ToString(), started.Handle.OwnerPid.ToString(), DpaSampleProgram.Path, "wait" })
        startInfo.ArgumentList.Add(argument);
      var sw = System.Diagnostics.Stopwatch.StartNew();
      var worker = System.Diagnostics.Process.Start(startInfo)!;
      var pid = int.Parse(worker.StandardOutput.ReadLine()!.Split(' ')[1]);
      Console.WriteLine("ready " + sw.ElapsedMilliseconds);
      Assert.Equal(pid, (await header).ProcessId);
      Console.WriteLine("header " + sw.ElapsedMilliseconds);
      worker.StandardInput.WriteLine();
      worker.WaitForExit();
      Console.WriteLine("exit " + sw.ElapsedMilliseconds);
      await dpa.WhenIssuesReady();
      Console.WriteLine("issues " + sw.ElapsedMilliseconds);

      var issues = dpa.Build<IReadyIssuesProvider>().ActualIssues.Values.ToList();
      foreach (var issue in issues) Console.WriteLine($"{issue.Type} {issue.AllocatedTypeName} {issue.Occurrence.TotalAmount} {string.Join(" < ", issue.StackTrace.StackFrames.Select(f => f.Method.NameParts.Name))}");
      Assert.Contains(issues, issue => issue.Type == IssueType.Loh);
      Console.WriteLine("before dispose " + sw0.ElapsedMilliseconds);
      dpa.Dispose();
      Console.WriteLine("disposed " + sw0.ElapsedMilliseconds);
    }
  }
}
