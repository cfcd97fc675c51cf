using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JetBrains.Collections.Viewable;
using JetBrains.Core;
using JetBrains.Lifetimes;
using JetBrains.Platform.RdFramework.Actions.Backend;
using JetBrains.IDE.UI.Extensions;
using JetBrains.ProjectModel;
using JetBrains.Rd.Base;
using JetBrains.ReSharper.Host.Features;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using Xunit;

namespace Tests.DotTrace
{
  /// <summary>dotTrace in Rider (022) on a solution of its own, the test playing Rider's frontend.</summary>
  public class RiderTests
  {
    /// <summary>The host on a folder holding App.sln, whose project App's output is the profilee.</summary>
    private static (DotTraceHost host, ISolution solution, string app) Open()
    {
      var host = new DotTraceHost();
      Directory.CreateDirectory(Path.Combine(host.Folder, "App"));
      File.WriteAllText(Path.Combine(host.Folder, "App", "App.csproj"),
        "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><OutputType>Exe</OutputType><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
      File.WriteAllText(Path.Combine(host.Folder, "App.sln"),
        "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"App\", \"App\\App.csproj\", \"{11111111-1111-1111-1111-111111111111}\"\nEndProject\n");
      var app = host.CompileProfilee(Path.Combine(host.Folder, "App", "bin", "Debug", "net10.0", "App.dll"));
      return (host, host.Host.OpenSolution(host.Folder), app);
    }

    private static JetBrains.Rider.Model.DotTraceHost Frontend(ISolution solution) => solution.GetProtocolSolution().Frontend.GetDotTraceHost();
    private static JetBrains.Rider.Model.DotTraceHost Backend(ISolution solution) => solution.GetProtocolSolution().GetDotTraceHost();

    /// <summary>Waits until the source tells a value the check holds for (or holds already).</summary>
    private static T Await<T>(ISource<T> source, Func<T, bool> check, string what)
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

    private static IReadOnlyList<T> AwaitItems<T>(IViewableList<T> list, Func<IReadOnlyList<T>, bool> check, string what)
    {
      using var lifetime = new LifetimeDefinition();
      var done = new ManualResetEventSlim();
      list.Advise(lifetime.Lifetime, _ => { if (check(list.ToList())) done.Set(); });
      if (check(list.ToList())) done.Set();
      DotTraceHost.Await(done, what);
      return list.ToList();
    }

    private static string Print(IPrintable control)
    {
      var printer = new JetBrains.Rd.Util.PrettyPrinter();
      control.Print(printer);
      return printer.ToString();
    }

    [Fact]
    public void ProfilingARunConfigurationEndsWithItsSnapshotInTheListWhoseViewHasTheCallTreeAndFlameGraph()
    {
      var (host, solution, profilee) = Open();
      using var _ = host;
      var frontend = Frontend(solution);
      frontend.OsAndRuntime.Value = new OsAndRuntime(Os.Linux, Runtime.DotNetCore);

      var request = new DotTraceProfileRequest(profilee, host.Folder, "", false,
        new ProjectProperties(RunnableProjectKind.DotNetExe, "net10.0", false, null), new List<EnvironmentVariable>());
      frontend.ProfileRequestCall.Start(request).AsTask().Wait();
      var item = AwaitItems(frontend.SnapshotsView.Value.Items, list => list.Count > 0, "the snapshot in the list").Single();
      Assert.Equal("App", item.Application);

      var container = ((JetBrains.ProjectModel.Solution) solution).Container;
      var context = host.Get<RdDataContextFactory>().CreateDataContext(container, new BeControlDataConstant("SnapshotsList", new List<string> { item.Id }));
      Assert.True(host.Host.ExecuteAction("RiderOpenSnapshotFromList", context));
      var opened = AwaitItems(frontend.OpenedSnapshots, list => list.Count > 0, "the snapshot's tab").Single();
      Assert.Contains("Program.*Work*", Await(opened.View, control => control != null, "the snapshot's view").PrintToString());

      var snapshot = (BeSnapshot) Backend(solution).OpenedSnapshots.Single().View.Value;
      snapshot.CallTree.Descendants<BeToggleButton>().Single(button => button.Tooltip.Value == "Flame graph").IsChecked.Value = true;
      var graph = snapshot.FlameGraph.Descendants<BeFlameGraph>().Single();
      Await(graph.Tree, tree => tree != null, "the flame graph");
      Assert.Contains("Program.Work", Print(graph));
    }
  }
}
