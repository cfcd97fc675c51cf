/*
 * Drives the profiler's IDE integration from tests by playing the frontend against the backend
 * over the solution's protocol model. RiderSolution builds a one-project solution on disk and
 * opens it, then gives both sides of the model, a way to run actions with a control's selection,
 * and helpers that block until a property, list or snapshot view reaches a wanted state. The test
 * classes use it to start profiling of a run configuration or attach to a running profilee, take
 * snapshots and detach, answer dialogs through static answer hooks, edit configurations, and check
 * the viewer's flame graph, filters, storage tab and shell parts. Frontend requests are started on
 * the dispatcher through Start, and waits go through DotTraceHost.Await.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.Settings;
using JetBrains.Application.UI.Controls.JetPopupMenu;
using JetBrains.Application.UI.Controls.FileSystem;
using JetBrains.Collections.Viewable;
using JetBrains.Core;
using JetBrains.DotTrace.DataStructures.CallTree.Backend;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.DotTrace.Ide.Rider.Settings;
using JetBrains.DotTrace.Ide.Rider.ShellComponents;
using JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local.Controller;
using JetBrains.Lifetimes;
using JetBrains.Platform.RdFramework.Actions.Backend;
using JetBrains.IDE.UI.Extensions;
using JetBrains.Profiler.Configuration.Argument;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.ProjectModel;
using JetBrains.Rd.Base;
using JetBrains.Rd.Tasks;
using JetBrains.ReSharper.Host.Features;
using JetBrains.ReSharper.Host.Features.Actions;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.Util;
using Xunit;
using FrontendHost = JetBrains.Rider.Model.DotTraceHost;

namespace Tests.DotTrace
{
  /// <summary>dotTrace in Rider (022) on App.sln, whose project App's output is the profilee; the test plays Rider's
  /// frontend through the solution's dotTrace model.</summary>
  internal sealed class RiderSolution : IDisposable
  {
    /// <summary>
    /// Writes a minimal solution and SDK-style project into the host's folder before opening it, so
    /// the backend has a real solution to bind the model to.
    /// </summary>
    public RiderSolution()
    {
      Host = new DotTraceHost();
      Directory.CreateDirectory(Path.Combine(Host.Folder, "App"));
      File.WriteAllText(Path.Combine(Host.Folder, "App", "App.csproj"),
        "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><OutputType>Exe</OutputType><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
      File.WriteAllText(Path.Combine(Host.Folder, "App.sln"),
        "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"App\", \"App\\App.csproj\", \"{11111111-1111-1111-1111-111111111111}\"\nEndProject\n");
      // Path under the project's build output that the tests pass to CompileProfilee, so the
      // profilee is placed where the solution's project would put its output.
      App = Path.Combine(Host.Folder, "App", "bin", "Debug", "net10.0", "App.dll");
      Solution = Host.Host.OpenSolution(Host.Folder);
    }

    public DotTraceHost Host { get; }
    public ISolution Solution { get; }
    public string App { get; }
    /// <summary>
    /// The frontend's side of the model: the tests set values and fire requests on it as the
    /// frontend would.
    /// </summary>
    public FrontendHost Frontend => Solution.GetProtocolSolution().Frontend.GetDotTraceHost();
    /// <summary>
    /// The backend's side of the same model, read where the backend's own objects are needed, such
    /// as the live controls of an opened snapshot.
    /// </summary>
    public FrontendHost Backend => Solution.GetProtocolSolution().GetDotTraceHost();

    /// <summary>
    /// Components are resolved from the solution's container, not the host's.
    /// </summary>
    public T Get<T>() where T : class => Solution.GetComponent<T>();

    /// <summary>Runs the action as the frontend does on a control with these of its items selected.</summary>
    public bool? Execute(string actionId, string controlId, params string[] ids) => Host.Host.ExecuteAction(actionId,
      Host.Get<RdDataContextFactory>().CreateDataContext(((JetBrains.ProjectModel.Solution) Solution).Container,
        new BeControlDataConstant(controlId, ids.ToList())));

    /// <summary>Waits until the source tells a value the check holds for (or holds already).</summary>
    public static T Await<T>(ISource<T> source, Func<T, bool> check, string what)
    {
      using var lifetime = new LifetimeDefinition();
      var done = new ManualResetEventSlim();
      var found = default(T);
      source.Advise(lifetime.Lifetime, value =>
      {
        if (!check(value)) return;
        found = value;
        done.Set();
      });
      DotTraceHost.Await(done, what);
      return found;
    }

    /// <summary>
    /// Handler is attached before the first check, so a change between the two is still caught; the
    /// immediate check covers a list that already holds what is wanted.
    /// </summary>
    public static List<T> AwaitItems<T>(IViewableList<T> list, Func<List<T>, bool> check, string what)
    {
      using var lifetime = new LifetimeDefinition();
      var done = new ManualResetEventSlim();
      list.Advise(lifetime.Lifetime, _ => { if (check(list.ToList())) done.Set(); });
      if (check(list.ToList())) done.Set();
      DotTraceHost.Await(done, what);
      // Returns a fresh copy of the list as it is when the method returns.
      return list.ToList();
    }

    /// <summary>Waits until the snapshot list, told by the batches of changes the backend sends (each followed by the
    /// view's order), holds what the check asks for.</summary>
    public List<DotTraceSnapshotListItem> AwaitSnapshots(Func<List<DotTraceSnapshotListItem>, bool> check, string what)
    {
      // Waits on changes to the view's ViewToModelMap, ignores the value it carries, and checks
      // the view's items instead.
      var view = Frontend.SnapshotsView.Value;
      Await(view.ViewToModelMap, _ => check(view.Items.ToList()), what);
      return view.Items.ToList();
    }

    /// <summary>Starts the frontend's call on the main thread, where Rider's backend handles the frontend's requests.</summary>
    public Task<TRes> Start<TReq, TRes>(IRdCall<TReq, TRes> call, TReq request)
    {
      Task<TRes> task = null;
      // The task is created inside the dispatcher call and returned after it; callers block on it
      // with Wait or Result.
      Host.Threading.Dispatcher.Invoke("Frontend request", () => task = call.Start(request).AsTask());
      return task;
    }

    /// <summary>
    /// Gives the control's pretty-printed text, which the tests search for labels such as
    /// "Program.*Work*".
    /// </summary>
    public static string Print(IPrintable control)
    {
      var printer = new JetBrains.Rd.Util.PrettyPrinter();
      control.Print(printer);
      return printer.ToString();
    }

    /// <summary>Opens the snapshot as the list's Enter does, and gives its view once built.</summary>
    public BeSnapshot Open(string path)
    {
      // Activation uses the snapshot-list scenario, then the frontend tab is awaited by path
      // before the backend tab's view, which is only set once built.
      Get<ISnapshotActivator>().Activate(FileSystemPath.Parse(path), JetBrains.DotTrace.DataStructures.Other.SnapshotOpeningScenario.SnapshotListItem);
      AwaitItems(Frontend.OpenedSnapshots, list => list.Any(tab => tab.Path == path), "the snapshot's tab");
      return (BeSnapshot) Await(Backend.OpenedSnapshots.Single(tab => tab.Path == path).View, view => view != null, "the snapshot's view");
    }

    /// <summary>
    /// Only the host is disposed; the solution is left to it.
    /// </summary>
    public void Dispose() => Host.Dispose();
  }

  /// <summary>The jobs that profile: a run configuration, a process attached to, and the rule of the argument.</summary>
  public class RiderProfilingTests
  {
    [Fact]
    public void ProfilingARunConfigurationEndsWithItsSnapshotInTheListWhoseViewHasTheCallTreeAndFlameGraph()
    {
      // Profiles a run-configuration request end to end: the snapshot must reach the list, the
      // session's controller must report it, and the opened view must show the profilee's method
      // in the call tree and the flame graph.
      using var rider = new RiderSolution();
      var profilee = rider.Host.CompileProfilee(rider.App);
      // Request with the profilee, the host folder and no program arguments, for a .NET executable
      // project targeting net10.0, with no extra environment variables.
      var request = new DotTraceProfileRequest(profilee, rider.Host.Folder, "", false,
        new ProjectProperties(RunnableProjectKind.DotNetExe, "net10.0", false, null), new List<EnvironmentVariable>());
      // Start must run on the dispatcher; Wait blocks until the backend has accepted the request.
      rider.Start(rider.Frontend.ProfileRequestCall, request).Wait();
      var session = RiderSolution.Await(rider.Frontend.ActiveSession, s => s != null, "the live session");
      var item = rider.AwaitSnapshots(list => list.Count > 0, "the snapshot in the list").Single();
      Assert.Equal("App", item.Application);
      // the live session's process and snapshot, as the session's controller tells them
      RiderSolution.Await(session.SessionProcesses.Single().Status, status => status == RdControllerProcessStatus.Success, "the process done");
      // The session's snapshot path is empty until it is saved; it must match the list item's
      // path.
      Assert.Equal(item.Path, RiderSolution.Await(session.SessionSnapshots.Single().Path, path => !string.IsNullOrEmpty(path), "the session's snapshot"));

      // Executes the list's open action with the item's id as the SnapshotsList control's
      // selection.
      Assert.True(rider.Execute("RiderOpenSnapshotFromList", "SnapshotsList", item.Id));
      var opened = RiderSolution.AwaitItems(rider.Frontend.OpenedSnapshots, list => list.Count > 0, "the snapshot's tab").Single();
      Assert.Equal("App", opened.TabName.Value);
      Assert.Contains("Program.*Work*", RiderSolution.Await(opened.View, view => view != null, "the snapshot's view").PrintToString());
      var snapshot = (BeSnapshot) rider.Backend.OpenedSnapshots.Single().View.Value;
      // The flame graph is built only after its toggle on the call tree is checked; the backend's
      // control is changed directly.
      snapshot.CallTree.Descendants<BeToggleButton>().Single(button => button.Tooltip.Value == "Flame graph").IsChecked.Value = true;
      var graph = snapshot.FlameGraph.Descendants<BeFlameGraph>().Single();
      RiderSolution.Await(graph.Tree, tree => tree != null, "the flame graph");
      Assert.Contains("Program.Work", RiderSolution.Print(graph));
    }

    /// <summary>The profilee, computing until it reads lines.</summary>
    private static Process StartProfilee(RiderSolution rider) =>
      Process.Start(new ProcessStartInfo("dotnet", $"\"{rider.Host.CompileProfilee(rider.App)}\" until-input")
        { RedirectStandardInput = true, RedirectStandardOutput = true });

    /// <summary>Attaches to the process, listed for attach, as the frontend does.</summary>
    private static DotTraceActiveSession Attach(RiderSolution rider, Process process)
    {
      // The ready line shows the profilee is running before the process list is asked for, so its
      // pid is in the list.
      Assert.Equal("ready", process.StandardOutput.ReadLine());
      var processes = rider.Frontend.UpdateProcessesListRequest.Start(Unit.Instance).AsTask().Result;
      var pid = process.Id;
      // The profilee runs on the same runtime as the test, so its listed version carries
      // Environment.Version.
      Assert.Equal("CoreCLR/" + Environment.Version, processes.Single(p => p.Pid == pid).Version);

      Assert.Null(rider.Frontend.ActiveAttachConfiguration.Value); // none by default: the user picks one
      // Picks the configuration named "Sampling" from all attach configurations by its id.
      rider.Frontend.ActiveAttachConfiguration.Value = rider.Frontend.AllAttachConfigurations.Value.Single(c => c.Name == "Sampling").Id;
      rider.Start(rider.Frontend.AttachRequestCall, new DotTraceAttachRequest(pid)).Wait();
      var session = RiderSolution.Await(rider.Frontend.ActiveSession, s => s != null, "the live session");
      // Returns once the attached process shows up among the session's processes.
      RiderSolution.AwaitItems(session.SessionProcesses, list => list.Any(p => p.Pid == pid), "the process attached to");
      return session;
    }

    [Fact]
    public void AttachingToARunningProcessListedForAttachProfilesItUntilItEnds()
    {
      using var rider = new RiderSolution();
      using var process = StartProfilee(rider);
      try
      {
        // Two lines drive the profilee to its end: the first moves it on to Program.Rest, the
        // second lets it exit.
        var session = Attach(rider, process);
        process.StandardInput.WriteLine();
        process.StandardInput.WriteLine();
        // Waits up to 60 seconds; the exit code checked next is the profilee's expected one.
        Assert.True(process.WaitForExit(60000));
        Assert.Equal(3, process.ExitCode);
        rider.AwaitSnapshots(list => list.Count > 0, "the snapshot in the list");
        // CanStartProfiling turns true again only when the session is over.
        RiderSolution.Await(rider.Frontend.CanStartProfiling, can => can, "the profiling's end");
        Assert.Empty(session.ErrorMessages);
      }
      finally
      {
        // Kills the profilee if an assertion failed before it exited, so it does not outlive the
        // test.
        if (!process.HasExited) process.Kill();
      }
    }

    /// <summary>Takes the session's next snapshot as the Run window's "Get snapshot" does, and gives its file.</summary>
    private static string TakeSnapshot(DotTraceActiveSession session, int count)
    {
      // count is the number of snapshots the session should hold after this one, so the new
      // snapshot is at index count - 1.
      session.SessionCommand.Fire(ProfilerCoreCommand.TakeSnapshot);
      var snapshot = RiderSolution.AwaitItems(session.SessionSnapshots, list => list.Count == count, "snapshot " + count)[count - 1];
      // An empty path means the snapshot is not yet saved; the first non-empty one is returned.
      return RiderSolution.Await(snapshot.Path, path => !string.IsNullOrEmpty(path), "snapshot " + count + " saved");
    }

    [Fact]
    public void TheLiveSessionsCommandsTakeASnapshotOfWhatRanSinceTheLastAndDetachLeavingTheProgramToItsEnd()
    {
      using var rider = new RiderSolution();
      using var process = StartProfilee(rider);
      try
      {
        var session = Attach(rider, process);
        Assert.True(session.IsDetachAvailable.Value);
        var first = TakeSnapshot(session, 1);
        process.StandardInput.WriteLine(); // on to Program.Rest, after the first snapshot
        Assert.StartsWith("resting", process.StandardOutput.ReadLine());
        // The second snapshot covers only what ran after the first, so Program.Rest is in it and
        // not in the first.
        var second = TakeSnapshot(session, 2);
        Assert.DoesNotContain("Program.*Rest*", RiderSolution.Print(rider.Open(first).TopMethods));
        Assert.Contains("Program.*Rest*", RiderSolution.Print(rider.Open(second).TopMethods));

        // Detaching ends profiling but must leave the process running; one more line then lets it
        // exit.
        session.SessionCommand.Fire(ProfilerCoreCommand.Detach);
        RiderSolution.Await(rider.Frontend.CanStartProfiling, can => can, "the profiling's end");
        Assert.False(process.HasExited);
        process.StandardInput.WriteLine();
        Assert.True(process.WaitForExit(60000));
        Assert.Equal(3, process.ExitCode);
        Assert.Equal(2, session.SessionSnapshots.Count);
        // Both snapshots the live session took are also in the solution's snapshot list.
        rider.AwaitSnapshots(list => list.Count == 2, "both snapshots in the solution's list");
      }
      finally
      {
        if (!process.HasExited) process.Kill();
      }
    }

    /// <summary>A run traced from its start: the snapshots taken while it runs are the solution's, their frames named by
    /// the modules' files.</summary>
    [Fact]
    public void TheSnapshotsOfARunConfigurationTakenWhileItRunsAreListedForTheSolution()
    {
      using var rider = new RiderSolution();
      // in Program.Work, once ready, until it reads a line, which the test's input does not give
      var ready = Path.Combine(rider.Host.Folder, "ready");
      // PROFILEE_READY names the file whose existence the test polls for, showing the program has
      // reached Program.Work.
      var request = new DotTraceProfileRequest(rider.Host.CompileProfilee(rider.App), rider.Host.Folder, "until-input", false,
        new ProjectProperties(RunnableProjectKind.DotNetExe, "net10.0", false, null), new List<EnvironmentVariable> { new("PROFILEE_READY", ready) });
      rider.Start(rider.Frontend.ProfileRequestCall, request).Wait();
      var session = RiderSolution.Await(rider.Frontend.ActiveSession, s => s != null, "the live session");
      // The pid is taken now so the finally block can kill the process, which does not end by
      // itself here.
      var pid = RiderSolution.AwaitItems(session.SessionProcesses, list => list.Count == 1, "the process").Single().Pid;
      try
      {
        // Polls for up to a minute; snapshots taken before this might not cover Program.Work.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(ready), TimeSpan.FromMinutes(1)), "Timed out waiting for the program");
        var first = TakeSnapshot(session, 1);
        // A second snapshot is taken so the list is expected to hold two after detaching.
        TakeSnapshot(session, 2);
        Assert.Contains("Label:  • App\n", RiderSolution.Print(rider.Open(first).TopMethods)); // Program.Work's module
        session.SessionCommand.Fire(ProfilerCoreCommand.Detach);
        rider.AwaitSnapshots(list => list.Count == 2, "both snapshots in the solution's list");
      }
      finally
      {
        // Kills by pid because the test did not start the process itself.
        Process.GetProcessById(pid).Kill();
      }
      // Waits until the session is over after the kill.
      RiderSolution.Await(rider.Frontend.CanStartProfiling, can => can, "the profiling's end");
    }

    /// <summary>The argument a run configuration is profiled with, by runtime and project kind.</summary>
    [Fact]
    public void TheArgumentFollowsTheRuntimeAndProjectKind()
    {
      using var rider = new RiderSolution();
      var start = rider.Get<RiderDotTraceStartProfiling>();
      // CreateArgument is private, so it is called through reflection on the solution's component.
      var create = typeof(RiderDotTraceStartProfiling).GetMethod("CreateArgument", BindingFlags.Instance | BindingFlags.NonPublic);
      // Argument order is project properties (null when no kind is given), runtime, program
      // arguments, false, working directory, then the executable path; the properties carry a
      // browser URL to check that it is passed on.
      IArgument Argument(JetBrains.Rider.Model.Runtime runtime, RunnableProjectKind? kind, string framework, string path, string arguments = "") =>
        (IArgument) create.Invoke(start, new object[]
        {
          kind == null ? null : new ProjectProperties(kind.Value, framework, true, "http://localhost:5000"), runtime, arguments, false, "/work", path
        });

      // Each case below shows the runtime deciding the argument type before the framework does,
      // with the path's extension and the project kind deciding the rest.
      Assert.IsType<MonoArgument>(Argument(JetBrains.Rider.Model.Runtime.Mono, RunnableProjectKind.DotNetExe, "net48", "/app/App.exe"));
      Assert.IsType<UnityArgument>(Argument(JetBrains.Rider.Model.Runtime.Unity, null, null, "/app/Unity"));
      // A .NET Core runtime wins over a net48 framework: the result is still a CoreClrArgument.
      var dll = Assert.IsType<CoreClrArgument>(Argument(JetBrains.Rider.Model.Runtime.DotNetCore, RunnableProjectKind.DotNetExe, "net48", "/app/App.dll"));
      Assert.False(dll.RunBrowser); // only on Windows
      Assert.Equal("http://localhost:5000", dll.RunBrowserArgument);
      Assert.IsType<CoreClrArgument>(Argument(JetBrains.Rider.Model.Runtime.DotNetCore, RunnableProjectKind.DotNetExe, "netcoreapp3.1", "/app/App"));
      Assert.IsType<CoreClrArgument>(Argument(JetBrains.Rider.Model.Runtime.DotNetCore, RunnableProjectKind.DotNetExe, ".NETCoreApp,Version=v8.0", "/app/App"));
      Assert.IsType<StandaloneArgument>(Argument(JetBrains.Rider.Model.Runtime.DotNetFramework, RunnableProjectKind.DotNetExe, "net48", "/app/App.exe"));
      // With a .NET Framework runtime, a net5.0-windows target still gives a CoreClrArgument,
      // while net48 gives a StandaloneArgument.
      Assert.IsType<CoreClrArgument>(Argument(JetBrains.Rider.Model.Runtime.DotNetFramework, RunnableProjectKind.DotNetExe, "net5.0-windows", "/app/App.exe"));
      var iis = Assert.IsType<IISExpressArgument>(Argument(JetBrains.Rider.Model.Runtime.DotNetFramework, RunnableProjectKind.IisExpress, "net48",
        "/iis/iisexpress.exe", "/config:\"/app/applicationhost.config\" /path:/app/web"));
      // The application path comes from the arguments' /path: value.
      Assert.Equal("/app/web", iis.ApplicationPath);
      // Without a /config: argument no IIS Express argument can be built and the result is null.
      Assert.Null(Argument(JetBrains.Rider.Model.Runtime.DotNetFramework, RunnableProjectKind.IisExpress, "net48", "/iis/iisexpress.exe", "/path:/app/web"));
      // With no project, a .dll path gives a CoreClrArgument and a path without an extension gives
      // a StandaloneArgument.
      Assert.IsType<CoreClrArgument>(Argument(JetBrains.Rider.Model.Runtime.DotNetCore, null, null, "/app/App.dll"));
      Assert.IsType<StandaloneArgument>(Argument(JetBrains.Rider.Model.Runtime.DotNetCore, null, null, "/app/App"));
    }
  }

  /// <summary>The jobs that the user answers (questions, file dialogs): Unity, and opening snapshots from a file. The
  /// answers are the process's, so these run alone.</summary>
  [Collection("One shell")]
  public class RiderAnswersTests
  {
    [Fact]
    public void ProfilingUnityChecksTheVersionAndAsksToCloseARunningEditorThenProfilesTheEditorFound()
    {
      using var rider = new RiderSolution();
      // A compiled profilee placed at Unity/Unity.dll is the editor the request points to.
      var editor = rider.Host.CompileProfilee(Path.Combine(rider.Host.Folder, "Unity", "Unity.dll"));
      // Request gives the call's final task status, Canceled when the backend refuses or the user
      // says no, after the continuation has run.
      TaskStatus Request(string version, int? pid, string path) =>
        rider.Start(rider.Frontend.UnityProfileRequestCall, new DotTraceUnityProfileRequest(version, pid, path, "")).ContinueWith(task => task.Status).Result;
      var asked = new List<string>();
      // Every yes/no question is recorded and answered no, so a question blocks the profiling.
      MessageBox.YesNoAnswer = (message, caption) =>
      {
        asked.Add(message);
        return false;
      };
      try
      {
        // An unsupported version is refused without a question; only the request with no version
        // asks one, so asked holds exactly one message after both.
        Assert.Equal(TaskStatus.Canceled, Request("2018.2", null, editor));
        Assert.Equal(TaskStatus.Canceled, Request(null, null, editor));
        Assert.StartsWith("Unable to determine Unity version", Assert.Single(asked));
        // an editor running: the user is asked to close it (its path is not kept: .NET tells no start info of a process
        // it did not start)
        Assert.Equal(TaskStatus.Canceled, Request("2019.4", Environment.ProcessId, editor));

        // A supported version with no editor running goes through to profiling.
        Assert.Equal(TaskStatus.RanToCompletion, Request("2019.4.1f1", null, editor));
        rider.Frontend.SnapshotsView.Value.FilterBySolution.Value = false; // the editor is not the solution's
        var item = rider.AwaitSnapshots(list => list.Count > 0, "the editor's snapshot").Single();
        Assert.Equal("Unity", item.Application);
      }
      finally
      {
        // MessageBox.YesNoAnswer is process-wide, so the default yes answer is put back even if an
        // assertion failed.
        MessageBox.YesNoAnswer = (message, caption) => true;
      }
    }

    [Fact]
    public void SnapshotsOpenFromAFileAndTheListFilterByTheSolutionCloseAndAreDeleted()
    {
      using var rider = new RiderSolution();
      var frames = new[] { "App!App.Program.Main()", "App!App.Program.Work(int32)" };
      // Both snapshots share the same frames and differ only in process, App.dll being the
      // solution's project's output and Other.dll not, so the solution filter keeps just the
      // first.
      var mine = IdeTests.AddSnapshot(rider.Host, IdeTests.WriteSnapshot(rider.Host, "mine.dtp", "/usr/bin/dotnet", "App.dll", (5, 1, frames)), true);
      IdeTests.AddSnapshot(rider.Host, IdeTests.WriteSnapshot(rider.Host, "theirs.dtp", "/usr/bin/dotnet", "Other.dll", (5, 1, frames)), true);
      var view = rider.Frontend.SnapshotsView.Value;
      rider.AwaitSnapshots(list => list.Count == 1, "the solution's snapshot only");
      view.FilterBySolution.Value = false;
      rider.AwaitSnapshots(list => list.Count == 2, "both snapshots in the list");
      view.FilterBySolution.Value = true;
      var item = rider.AwaitSnapshots(list => list.Count == 1, "the solution's snapshot only").Single();
      Assert.Equal(mine.IndexFilePath.FullPath, item.Path);

      // The open-files dialog answers with the theirs.dtp file, and is reset to choosing nothing
      // in the finally block.
      CommonFileDialogs.OpenFilesAnswer = (title, types) => new[] { FileSystemPath.Parse(Path.Combine(rider.Host.Folder, "theirs.dtp")) };
      try
      {
        Assert.True(rider.Host.Host.ExecuteAction("RiderOpenSnapshotFromDialog"));
      }
      finally
      {
        CommonFileDialogs.OpenFilesAnswer = (title, types) => new FileSystemPath[0];
      }
      var theirs = RiderSolution.AwaitItems(rider.Frontend.OpenedSnapshots, list => list.Count == 1, "the tab of the file opened").Single();
      Assert.Equal("theirs.dtp", theirs.TabName.Value);
      // The file just opened is the frontend's current snapshot.
      Assert.Equal(theirs.Path, rider.Frontend.OpenedSnapshotPath.Value);
      rider.Frontend.CloseSnapshotByPathRequest.Fire(theirs.Path);
      RiderSolution.AwaitItems(rider.Frontend.OpenedSnapshots, list => list.Count == 0, "the tab closed");

      // Opens the snapshot first so the delete also has to close its tab.
      rider.Open(mine.IndexFilePath.FullPath);
      // Runs the list's delete action with the item's id selected in SnapshotsList.
      Assert.True(rider.Execute("DotInstantDeleteNode", "SnapshotsList", item.Id));
      rider.AwaitSnapshots(list => list.Count == 0, "the snapshot deleted");
      // Deleting an open snapshot also closes its tab and removes its file.
      Assert.Empty(rider.Frontend.OpenedSnapshots);
      Assert.False(mine.IndexFilePath.ExistsFile);
    }
  }

  /// <summary>The jobs that need no run: the configurations dialog, the viewer's rules, the storage tab and the shell's
  /// customisations.</summary>
  public class RiderViewTests
  {
    [Fact]
    public void TheConfigurationsDialogAddsClonesMovesAndRemovesConfigurationsAndSavesThem()
    {
      using var rider = new RiderSolution();
      var frontend = rider.Frontend;
      // The active configuration and the saved list are read first to check later that the dialog
      // left the first unchanged and changed the second only on Save.
      var active = RiderSolution.Await(frontend.ActiveProfileConfiguration, id => id != null, "the active configuration");
      var before = RiderSolution.Await(frontend.AllProfileConfigurations, list => list != null && list.Count > 0, "the configurations");
      var templates = RiderSolution.Await(frontend.AllTemplates, list => list != null && list.Count > 0, "the templates");
      var tracing = templates.Single(t => t.Name == "Tracing");

      var dialog = new EditConfigurationsDialog(ProfilingAction.Run);
      // Setting the dialog property opens it, and it selects the active configuration.
      frontend.EditConfigurationsDialog.Value = dialog;
      Assert.Equal(active, dialog.SelectedId.Value);
      // the editor's controls are the backend's (the frontend draws them)
      var editor = RiderSolution.Await(rider.Backend.EditConfigurationsDialog.Value.SelectedView, control => control != null, "the selected configuration's editor");
      Assert.Contains("(o) Control profiling manually", RiderSolution.Print(editor));
      // Number of configurations before any change; the new ones are expected at indices count and
      // after.
      var count = dialog.Configurations.Count;

      dialog.Add.Fire(tracing.Id);
      var added = dialog.Configurations.Last();
      Assert.Equal(added.Id, dialog.SelectedId.Value);
      // The editor control is rebuilt for the new selection, so the first one that differs from
      // the earlier editor is awaited; its first text box is the name.
      var name = RiderSolution.Await(rider.Backend.EditConfigurationsDialog.Value.SelectedView, control => control != editor, "the new configuration's editor")
        .Descendants<BeTextBox>().First();
      name.Text.Value = "Mine";
      Assert.Equal("Mine", added.Name.Value);
      dialog.Clone.Fire(added.Id);
      Assert.Equal(count + 2, dialog.Configurations.Count);
      var clone = dialog.Configurations.Last();
      Assert.Equal("Mine", clone.Name.Value);
      Assert.Equal(clone.Id, dialog.SelectedId.Value);
      // Moving by -1 swaps the clone ahead of the configuration it was cloned from.
      dialog.Move.Fire(new MoveConfiguration(clone.Id, -1));
      Assert.Equal(new[] { clone.Id, added.Id }, dialog.Configurations.Skip(count).Select(c => c.Id));
      dialog.Move.Fire(new MoveConfiguration(clone.Id, -count - 5)); // out of the list: nothing moves
      Assert.Equal(clone.Id, dialog.Configurations[count].Id);
      dialog.Remove.Fire(added.Id);
      Assert.Equal(count + 1, dialog.Configurations.Count);
      // Removing the selected configuration selects the one before it.
      Assert.Equal(clone.Id, dialog.SelectedId.Value); // the one before the last removed

      Assert.Equal(before.Count, frontend.AllProfileConfigurations.Value.Count); // not saved yet
      dialog.Save.Fire(Unit.Instance);
      var saved = RiderSolution.Await(frontend.AllProfileConfigurations, list => list.Count == before.Count + 1, "the configurations saved");
      Assert.Equal("Mine", saved.Single(c => c.Id.Equals(clone.Id)).Name);
      Assert.Equal(active, frontend.ActiveProfileConfiguration.Value);
      // Setting the property to null closes the dialog.
      frontend.EditConfigurationsDialog.Value = null;
    }

    [Fact]
    public void TheConfigurationsDialogOpensBeforeTheFrontendTellsItsOsAndRuntime()
    {
      using var rider = new RiderSolution();
      // A null OsAndRuntime stands for a frontend that has not sent its OS and runtime yet.
      rider.Frontend.OsAndRuntime.Value = null;
      var dialog = new EditConfigurationsDialog(ProfilingAction.Run);
      rider.Frontend.EditConfigurationsDialog.Value = dialog;
      // The dialog must still list configurations and build an editor for a selected one.
      Assert.NotEmpty(dialog.Configurations);
      dialog.SelectedId.Value = dialog.Configurations.First().Id;
      RiderSolution.Await(rider.Backend.EditConfigurationsDialog.Value.SelectedView, control => control != null, "the selected configuration's editor");
    }

    [Fact]
    public void WithNoActiveConfigurationProfilingTakesTheDefaultOne()
    {
      using var rider = new RiderSolution();
      rider.Frontend.OsAndRuntime.Value = null;
      Assert.Null(rider.Frontend.ActiveProfileConfiguration.Value);
      // With no active configuration the manager prepares the default, whose Info here is a
      // TimelineInfo.
      var configuration = rider.Host.Get<IProfileConfigurationManager>().PrepareProfileConfiguration(ConfigurationSource.UnitTestPerformance, ShowArgumentsMode.DoNotShow, "Profile Unit Tests");
      Assert.IsType<JetBrains.Profiler.Windows.Info.TimelineInfo>(configuration.Info);
    }

    /// <summary>A snapshot of thread 1 in Program.Main calling A calling B (3 samples) and C (1), and of thread 2 in Worker.Run (2).</summary>
    private static BeSnapshot OpenTwoThreads(RiderSolution rider) => rider.Open(IdeTests.WriteSnapshot(rider.Host, "app.dtp", "/usr/bin/dotnet", "App.dll",
      (3, 1, new[] { "App!App.Program.Main()", "App!App.Program.A()", "App!App.Program.B()" }),
      (1, 1, new[] { "App!App.Program.Main()", "App!App.Program.C()" }),
      (2, 2, new[] { "App!App.Worker.Run()" })).FullPath);

    [Fact]
    public void TheFlameGraphIsTheCallTreeInPostOrderWithParentAndFirstDescendantIndices()
    {
      using var rider = new RiderSolution();
      var snapshot = OpenTwoThreads(rider);
      snapshot.CallTree.Descendants<BeToggleButton>().Single(button => button.Tooltip.Value == "Flame graph").IsChecked.Value = true;
      var graph = snapshot.FlameGraph.Descendants<BeFlameGraph>().Single();
      // Nodes are listed in post-order: each child before its parent and Thread #2's subtree after
      // Thread #1's, with FakeNode as the root.
      var tree = RiderSolution.Await(graph.Tree, t => t != null, "the flame graph");

      Assert.Equal(new[] { "Program.B", "Program.A", "Program.C", "Program.Main", "Thread #1", "Worker.Run", "Thread #2", "FakeNode" },
        tree.Metadata.Select(node => node.Name));
      Assert.Equal(Enumerable.Range(0, 8), tree.Nodes.Select(node => node.Index));
      // ParentOffset is the parent's index: B(0) to A(1), A(1) and C(2) to Main(3), Main to Thread
      // #1(4), both threads to FakeNode(7), Worker.Run(5) to Thread #2(6), and -1 for the root.
      Assert.Equal(new[] { 1, 3, 3, 4, 7, 6, 7, -1 }, tree.Nodes.Select(node => node.ParentOffset));
      // LeftOffset is the index of a node's first descendant in post-order, or its own index for a
      // leaf: Main's subtree starts at B(0), Thread #2's at Worker.Run(5), C's at itself(2).
      Assert.Equal(new[] { 0, 0, 2, 0, 0, 5, 5, 0 }, tree.Nodes.Select(node => node.LeftOffset));
      // Payloads are sample counts times the per-sample payload of C, which has one sample: B and
      // A 3, C 1, Main and Thread #1 4, Worker.Run and Thread #2 2, the root 6.
      Assert.Equal(new long[] { 3, 3, 1, 4, 4, 2, 2, 6 }.Select(samples => samples * tree.Nodes[2].Payload), tree.Nodes.Select(node => node.Payload));

      // a node picked in the graph is the call tree's selection, with its path from the thread (the fake root left out)
      var facade = rider.Host.Get<RdDataContextFactory>().CreateDataContext(((JetBrains.ProjectModel.Solution) rider.Solution).Container,
        new BeControlDataConstant(graph.ControlId.Value, new List<string> { "0" })).GetData(CallTreeDataConstants.CallTreeModelFacade);
      // B's path holds four keys: B, A, Main and Thread #1.
      Assert.Equal(4, facade.GetSelectedNodePath().Keys.Count);
      var stack = facade.GetSelectedSubtreeClipboardData();
      // Carriage returns are removed so the check does not depend on line endings; the stack is
      // listed innermost first.
      Assert.EndsWith("Program.B\nProgram.A\nProgram.Main\nThread #1\n", stack.Replace("\r", ""));
    }

    [Fact]
    public void PickingAThreadLeavesItsCallsAndTheCallTreesSelectionIsTheFilterThatTheTopMethodsFollow()
    {
      using var rider = new RiderSolution();
      var snapshot = OpenTwoThreads(rider);
      var threads = snapshot.FiltersPanel.Descendants<EnumFilterButton>().Single(button => button.Header == "Threads");
      var callTreeFilter = snapshot.FiltersPanel.Descendants<EnumFilterButton>().Single(button => button.Header == "Call Tree");
      string CallTree() => RiderSolution.Print(snapshot.CallTree);
      string TopMethods() => RiderSolution.Print(snapshot.TopMethods);

      // the user picks thread 2 in the menu the threads' button opens
      var keys = new List<object>();
      // The menu handler is bound to this lifetime, so it answers only the menu the threads'
      // button opens.
      using (var menu = new LifetimeDefinition())
      {
        rider.Host.Get<JetPopupMenus>().Shown.Advise(menu.Lifetime, shown =>
        {
          // The item keys are the thread numbers; the handler records them before clicking thread
          // 2.
          keys.AddRange(shown.Describe().Select(item => item.Key).OfType<int>().Cast<object>());
          shown.ItemClicked.Fire(2);
        });
        threads.OnClick.Fire(new ClickArgs("threads"));
      }
      // Both threads are offered.
      Assert.Equal(new object[] { 1, 2 }, keys);
      Assert.Equal("Thread #2", threads.AppliedValue.Value.Text);
      Assert.DoesNotContain("Thread #1", CallTree());
      Assert.Contains("Worker.*Run*", TopMethods());
      Assert.DoesNotContain("Program.", TopMethods());
      // Reset clears the thread filter, bringing back Thread #1 and Program.B.
      snapshot.FiltersPanel.Descendants<FilterButton>().Single(button => button.Text.Value == "Reset").OnClick.Fire(new ClickArgs("reset"));
      Assert.Contains("Thread #1", CallTree());
      Assert.Contains("Program.*B*", TopMethods());

      // the node selected in the call tree is its filter, whose subtree the top methods show when they follow it
      var tree = snapshot.CallTree.Descendants<BeTreeGrid>().First();
      // Row finds the first row any of whose controls prints text containing the given value.
      BeTreeRow Row(string text) => tree.AllRows.First(row => row.Controls.Any(control => RiderSolution.Print(control).Contains(text)));
      // Rows for Main and A exist only once their parents are expanded.
      Row("Thread #1").Tree.Expanded.Value = true;
      Row("Program.*Main*").Tree.Expanded.Value = true;
      Row("Program.*A*").List.Selected.Value = true;
      Assert.Equal("Program.A", callTreeFilter.AppliedValue.Value.Text);
      // Selecting a node sets the Call Tree filter, but the top methods still show everything
      // until they are told to follow it.
      Assert.Contains("Worker.*Run*", TopMethods());
      snapshot.TopMethods.Descendants<BeToggleButton>().Single(button => button.Tooltip.Value == "Show the top methods of the call tree's selection")
        .IsChecked.Value = true;
      Assert.Contains("Top Methods under 'Program.A'", TopMethods());
      Assert.Contains("Program.*B*", TopMethods());
      Assert.DoesNotContain("Program.*C*", TopMethods());
      Assert.DoesNotContain("Worker.*Run*", TopMethods());
      // Clicking the Call Tree filter's button clears the filter back to All.
      callTreeFilter.OnClick.Fire(new ClickArgs("callTree"));
      Assert.Equal("All", callTreeFilter.AppliedValue.Value.Text);
      Assert.Contains("Worker.*Run*", TopMethods());
    }

    [Fact]
    public void TheStorageTabFromTheViewOptionsClearsTemporarySnapshotsAndTheShellsPartsAreJoined()
    {
      using var rider = new RiderSolution();
      // The snapshot is added as temporary so the storage tab's clear action covers it.
      var snapshot = IdeTests.AddSnapshot(rider.Host, IdeTests.WriteSnapshot(rider.Host, "temp.dtp", "/usr/bin/dotnet", "App.dll",
        (1, 1, new[] { "App!App.Program.Main()" })), true);
      // The tab stays null until its view option is turned on in the application-wide settings.
      Assert.Null(rider.Frontend.DiskManagementTab.Value);
      rider.Host.Get<ISettingsStore>().BindToContextTransient(ContextRange.ApplicationWide)
        .SetValue((RiderIntegrationViewOptions options) => options.ShowDiskManagementTab, true);
      RiderSolution.Await(rider.Frontend.DiskManagementTabIsEnabled, enabled => enabled, "the tab enabled");
      var tab = RiderSolution.Await(rider.Frontend.DiskManagementTab, control => control != null, "the storage tab");
      Assert.Contains("temp.dtp", RiderSolution.Print(tab));
      // The link is clicked on the backend's control; the snapshot's file and its temporary entry
      // must both be gone.
      rider.Backend.DiskManagementTab.Value.Descendants<BeLinkButton>().Single(link => link.Text == "Clear all temporary snapshots").Click();
      Assert.False(snapshot.IndexFilePath.ExistsFile);
      IdeTests.AwaitItems(rider.Host.Get<IRecentSnapshotsCollection>().TempSnapshots, items => !items.Any(), "the temporary snapshots removed");

      // the frontend's switch turns profiling off; the groups of the snapshot lists' menus were sent
      rider.Frontend.DisableProfiling.Value = true;
      // With profiling turned off by the frontend, nothing can start.
      Assert.False(rider.Host.Get<ICanStartProfiling>().CanStart());
      var groups = rider.Host.Get<RiderActionGroupHost>().Groups;
      Assert.Contains("RiderOpenSnapshotFromList", string.Join(" ", groups["RiderSnapshotListContextMenu"]));
      // the build step that lets the plug-in go without the snapshot features' zone
      var exempt = JetBrains.Build.BuildStepRunner.Run(typeof(RiderDotTraceStartProfiling).Assembly,
        new JetBrains.Application.BuildScript.Solution.AllAssembliesOnEverything(new Dictionary<JetBrains.Application.BuildScript.Solution.SubplatformName, string[]>()));
      Assert.Contains(exempt.OfType<JetBrains.Application.Build.Validation.ZonesValidationResult.SuppressMissingRequirementValidation>(),
        result => result.Zone == typeof(JetBrains.DotTrace.Common.DalInterface.Zones.ISnapshotFeaturesZone));
    }
  }
}
