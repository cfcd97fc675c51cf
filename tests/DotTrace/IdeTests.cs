using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util.Metadata;
using JetBrains.Common.Util.Snapshot.Recent;
using JetBrains.DataFlow;
using JetBrains.DotTrace.DataStructures.Navigation;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.DataStructures.ViewModelSharedInterfaces;
using JetBrains.DotTrace.Features.Remoting.Interfaces;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.DotTrace.Ide.Core.Common.Navigation.ToSnapshot.NavigationAlgorithm;
using JetBrains.DotTrace.Ide.Core.Common.ShellComponents;
using JetBrains.DotTrace.Features.SnapshotSelector.Selectors.DalAdapters;
using JetBrains.IDE.UI;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions;
using JetBrains.Profiler.Snapshot;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.Info;
using JetBrains.ProjectModel;
using Solution = JetBrains.ProjectModel.Solution;
using JetBrains.ReSharper.Feature.Services.Navigation;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.DataContext;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Rd.Base;
using JetBrains.ReSharper.Host.Features;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.Util;
using Xunit;

namespace Tests.DotTrace
{
  /// <summary>dotTrace's IDE core (017) on a solution of its own, with snapshots written as the profiler writes them.</summary>
  public class IdeTests
  {
    /// <summary>
    /// Tests find places in this text with IndexOf, and Frames names its members, so an edit here
    /// must keep both in step.
    /// </summary>
    private const string Source = @"using System;
namespace App
{
  public class Calc
  {
    private static readonly Func<int, int> ourTwice = x => x * 2;
    public Calc() { }
    public int Total { get { return Work(1); } }
    public static double Work(double x) => Math.Sqrt(x);
    public static int Work(int n) { Func<long, long> square = i => i * i; return (int) square(n); }
  }
}";

    /// <summary>
    /// A frame's index is its function id. Frames without "!" are native: here only libcoreclr.so,
    /// the last one.
    /// </summary>
    private static readonly string[] Frames =
    {
      "App!App.Calc.Work(float64)", "App!App.Calc.Work(int32)", "App!App.Calc+<>c.<Work>b__3_0(int64)", "App!App.Calc+<>c.<.cctor>b__5_0(int32)",
      "App!App.Calc.get_Total()", "App!App.Calc..ctor()", "System.Private.CoreLib!System.Math.Sqrt(float64)", "libcoreclr.so",
    };

    /// <summary>The host on a folder holding App.sln (App/App.csproj with Calc.cs).</summary>
    private static (DotTraceHost host, ISolution solution) OpenApp()
    {
      var host = new DotTraceHost();
      Directory.CreateDirectory(Path.Combine(host.Folder, "App"));
      File.WriteAllText(Path.Combine(host.Folder, "App", "App.csproj"),
        "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
      File.WriteAllText(Path.Combine(host.Folder, "App", "Calc.cs"), Source);
      File.WriteAllText(Path.Combine(host.Folder, "App.sln"),
        "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"App\", \"App\\App.csproj\", \"{11111111-1111-1111-1111-111111111111}\"\nEndProject\n");
      // Opens the solution from the folder that holds App.sln, with the files written above.
      return (host, host.Host.OpenSolution(host.Folder));
    }

    /// <summary>A snapshot of a run of the process, with its modules and one call stack of the frames.</summary>
    private static FileSystemPath WriteSnapshot(DotTraceHost host, string name, string process, string module, params string[] frames) =>
      WriteSnapshot(host, name, process, module, (10, 1, frames));

    /// <summary>A snapshot of a run of the process, with its modules and call stacks (their samples, thread, and frames from
    /// the root).</summary>
    internal static FileSystemPath WriteSnapshot(DotTraceHost host, string name, string process, string module,
      params (int Samples, int Thread, string[] Frames)[] stacks)
    {
      var path = FileSystemPath.Parse(Path.Combine(host.Folder, name));
      var configuration = new ProfileConfiguration { Argument = new StandaloneArgument { FileName = process }, Info = new PerformanceInfo() };
      // Sections are written in the order Run, ModulePaths, CallStacks.
      SnapshotWriter.Write(path, SnapshotSections.PerformanceMagic, new (int, Action<BinaryWriter>)[]
      {
        (SnapshotSections.Run, writer =>
        {
          // Run: the process path twice, two UTC tick counts, then the configuration as XML.
          writer.Write(process);
          writer.Write(process);
          writer.Write(DateTime.UtcNow.Ticks);
          writer.Write(DateTime.UtcNow.Ticks);
          writer.Write(HostXmlUtil.ToXmlString(configuration));
        }),
        (SnapshotSections.ModulePaths, writer =>
        {
          // One module: a count of 1, its name, a count of 1, then its path under /apps/.
          writer.Write(1);
          writer.Write(module);
          writer.Write(1);
          writer.Write("/apps/" + module);
        }),
        (SnapshotSections.CallStacks, writer =>
        {
          // The stack count, then for each stack its samples, thread, frame count and frames from
          // the root.
          writer.Write(stacks.Length);
          foreach (var (samples, thread, frames) in stacks)
          {
            writer.Write(samples);
            writer.Write(thread);
            writer.Write(frames.Length);
            foreach (var frame in frames) writer.Write(frame);
          }
        }),
      });
      return path;
    }

    /// <summary>Waits until the collection, told each change, holds what the check asks for.</summary>
    internal static void AwaitItems<T>(IReadonlyCollectionEvents<T> collection, Func<IEnumerable<T>, bool> check, string what)
    {
      // Disposing this lifetime on return ends the subscription.
      using var lifetime = new LifetimeDefinition();
      var done = new ManualResetEventSlim();
      // Subscribes before the first check, so a change between the check and the subscription is
      // not missed.
      collection.AddRemove.Advise(lifetime.Lifetime, _ => { if (check(collection.ToList())) done.Set(); });
      // Covers a collection that already holds what the check asks for, since no later change may
      // come.
      if (check(collection.ToList())) done.Set();
      DotTraceHost.Await(done, what);
    }

    internal static IRecentSnapshot AddSnapshot(DotTraceHost host, FileSystemPath path, bool temporary)
    {
      var snapshots = host.Get<IRecentSnapshotsCollection>();
      // Forced before adding, so the collection is set up when the snapshot is added.
      snapshots.ForceInitialize();
      snapshots.AddPreparedSnapshot(path, host.Get<IRecentSnapshotInfoReader>(), temporary, path.Name);
      // The list may change only after the call returns, so wait until the snapshot shows up.
      AwaitItems(snapshots.Snapshots, items => items.Any(s => s.IndexFilePath == path), "the snapshot in the list");
      // Single, so each added snapshot needs its own file.
      return snapshots.Snapshots.Single(s => s.IndexFilePath == path);
    }

    /// <summary>
    /// With no snapshots the context holds an empty array; the removal action then reports failure.
    /// </summary>
    private static DataContext Selected(DotTraceHost host, params IRecentSnapshot[] snapshots) =>
      new DataContext(host.Host.Shell).Add(DotTraceIdeDataConstants.Snapshots, snapshots);

    [Fact]
    public void AUnitTestConfigurationIsTheUsersWithTheIdesApplicationAndStartingWaitsForNoSession()
    {
      using var host = new DotTraceHost();
      var manager = host.Get<IProfileConfigurationManager>();
      var prepared = manager.PrepareProfileConfiguration(ConfigurationSource.UnitTestPerformance, ShowArgumentsMode.DoNotShow, "Profile Unit Tests");
      Assert.IsType<TimelineInfo>(prepared.Info);
      var runner = new StandaloneArgument { FileName = "/tests/runner.dll" };
      var built = manager.BuildProfileConfiguration(ConfigurationSource.UnitTestPerformance, prepared, IdeProfilingConfiguration.Create(runner));
      Assert.Same(runner, built.Argument);
      Assert.IsType<TimelineInfo>(built.Info);
      // Building takes the runner's argument but leaves the prepared configuration without one.
      Assert.Null(prepared.Argument);

      var canStart = host.Get<ICanStartProfiling>();
      Assert.True(canStart.CanStart());
      host.Get<ICanStartProfilingFacade>().SetCanStart(false);
      Assert.False(canStart.CanStart());
      // Set back to true, so below only the registered session can stop a start.
      host.Get<ICanStartProfilingFacade>().SetCanStart(true);
      var sessions = host.Get<SessionsCollection>();
      // Registered on the dispatcher thread.
      host.Threading.Dispatcher.Invoke("Register", () =>
        sessions.RegisterSession(SessionData.CreateSession(host.Threading, FileSystemPath.Parse(host.Folder).Combine("session"),
          HostXmlUtil.ToXmlDocument(built).FirstChild)));
      Assert.False(canStart.CanStart());
    }

    [Fact]
    public void SnapshotListActionsSaveATemporarySnapshotAndRemoveOneFromTheList()
    {
      using var host = new DotTraceHost();
      var temporary = AddSnapshot(host, WriteSnapshot(host, "one.dtp", "/apps/App", "App.dll", Frames), true);
      var other = AddSnapshot(host, WriteSnapshot(host, "two.dtp", "/apps/App", "App.dll", Frames), true);
      var snapshots = host.Get<IRecentSnapshotsCollection>();

      Assert.True(host.Host.ExecuteAction("DotTraceVSSaveSnapshot", Selected(host, temporary)));
      // The saved copy goes under the host folder's Documents with the snapshot's export name.
      var saved = FileSystemPath.Parse(host.Folder) / "Documents" / temporary.CreateExportFileName();
      Assert.True(saved.ExistsFile);
      AwaitItems(snapshots.Snapshots, items => items.Any(s => s.IndexFilePath == saved && !s.IsTemporary) && items.All(s => s != temporary),
        "the saved snapshot in place of the temporary one");

      Assert.True(host.Host.ExecuteAction("RemoveSnapshotFromList", Selected(host, other)));
      AwaitItems(snapshots.Snapshots, items => !items.Contains(other), "the snapshot's removal from the list");
      // Removing from the list keeps the file on disk.
      Assert.True(other.IndexFilePath.ExistsFile);
      Assert.False(host.Host.ExecuteAction("RemoveSnapshotFromList", Selected(host)));
    }

    [Fact]
    public void TheDiskToolbarCleansUpTheTemporarySnapshotsAndTheListKeepsThoseOfTheSolution()
    {
      var (host, solution) = OpenApp();
      using (host)
      {
        // Both snapshots run dotnet; only the one whose module is App.dll is among the solution's
        // snapshots.
        var mine = AddSnapshot(host, WriteSnapshot(host, "mine.dtp", "/usr/bin/dotnet", "App.dll", Frames), true);
        var theirs = AddSnapshot(host, WriteSnapshot(host, "theirs.dtp", "/usr/bin/dotnet", "Other.dll", Frames), true);
        AwaitItems(solution.GetComponent<ISolutionSessionsProvider>().Snapshots, items => items.Contains(mine) && !items.Contains(theirs),
          "the solution's snapshots");

        var toolbar = solution.GetProtocolSolution().Frontend.GetDotTraceHost().DiskManagementToolbar.Value;
        Assert.Contains("Link: Clean Up", toolbar.PrintToString());
        var dialogs = (DialogHost) host.Get<IDialogHost>();
        var link = (BeLinkButton) ((BeGrid) solution.GetProtocolSolution().GetDotTraceHost().DiskManagementToolbar.Value).Items
          .Select(item => item.control).OfType<BeLinkButton>().First(button => button.Text == "Clean Up");
        link.Click();
        // The cleanup asks first; "Yes" lets it go on.
        dialogs.Dialog.Value.Click("Yes");
        AwaitItems(host.Get<IRecentSnapshotsCollection>().TempSnapshots, items => !items.Any(), "the cleanup");
        // The cleanup deletes every temporary snapshot's file, including the one outside the
        // solution.
        Assert.False(mine.IndexFilePath.ExistsFile);
        Assert.False(theirs.IndexFilePath.ExistsFile);
      }
    }

    /// <summary>Opens the snapshot as the Rider plug-in does (its container shown by the tracker).</summary>
    private static IComponentContainerHolder OpenSnapshot(DotTraceHost host, ISolution solution, Lifetime lifetime, FileSystemPath path)
    {
      // Built on the solution's container, then made the active one for the tracker.
      var container = host.Get<ISnapshotComponentContainerBuilder>().BuildSnapshotComponentContainer(lifetime, path, path.Name,
        SnapshotOpeningScenario.DoubleClick, ((Solution) solution).Container);
      host.Get<IActiveSnapshotComponentTracker>().SetContainer(container);
      return new IComponentContainerHolder(host.Get<IActiveSnapshotComponentTracker>().Value);
    }

    private sealed class IComponentContainerHolder
    {
      public IComponentContainerHolder(JetBrains.Application.Components.IComponentContainer container) { Container = container; }
      public JetBrains.Application.Components.IComponentContainer Container { get; }
      public T Get<T>() where T : class => JetBrains.Application.Components.ComponentContainerEx.TryGetComponent<T>(Container);
    }

    /// <summary>
    /// Function ids are Frames indexes. Takes the first managed frame containing the text, e.g.
    /// "Work(float64)" gives id 0.
    /// </summary>
    private static FunctionUIDm Fuid(INavigationInfoProviderMerged provider, string typeMember) =>
      Enumerable.Range(0, Frames.Length).Select(i => new FunctionUIDm(i, !Frames[i].Contains("!")))
        .First(fuid => !fuid.IsNative && Frames[fuid.Id].Contains(typeMember));

    [Fact]
    public void ShowInPerformanceSnapshotSelectsTheFunctionOfTheCodeAtTheCaretAndNavigateToCodeGoesBack()
    {
      var (host, solution) = OpenApp();
      using (host)
      using (var lifetime = new LifetimeDefinition())
      {
        var snapshot = OpenSnapshot(host, solution, lifetime.Lifetime, WriteSnapshot(host, "app.dtp", "/apps/App", "App.dll", Frames));
        var file = FileSystemPath.Parse(Path.Combine(host.Folder, "App", "Calc.cs"));
        var psi = solution.GetPsiServices().GetPsiFile(file);
        // The node at the offset of the text's first match, moved on by skip characters.
        DataContext At(string text, int skip = 0) => (DataContext) new DataContext(((Solution) solution).Container)
          .Add(PsiDataConstants.SELECTED_TREE_NODES, new[] { psi.FindNodeAt(Source.IndexOf(text, StringComparison.Ordinal) + skip) });

        // A caret in Work(int)'s body selects Work(int32); one in its lambda selects the lambda's
        // frame; one on `namespace` is in no function, so the action fails.
        Assert.True(host.Host.ExecuteAction("LocateInSnapshot", At("(int) square")));
        var callTree = snapshot.Get<ICallTreeCommandsExecutor>();
        // Selection is read through reflection because the interface does not expose it.
        var selection = (FunctionUIDm?) callTree.GetType().GetProperty("Selection").GetValue(callTree);
        Assert.Equal("App!App.Calc.Work(int32)", Frames[selection.Value.Id]);
        Assert.True(host.Host.ExecuteAction("LocateInSnapshot", At("i * i")));
        selection = (FunctionUIDm?) callTree.GetType().GetProperty("Selection").GetValue(callTree);
        Assert.Equal("App!App.Calc+<>c.<Work>b__3_0(int64)", Frames[selection.Value.Id]);
        Assert.False(host.Host.ExecuteAction("LocateInSnapshot", At("namespace")));

        var navigated = new ManualResetEventSlim();
        ProjectFileTextRange target = null;
        // Subscribed before Navigate is called, so the event cannot fire unseen.
        host.Get<NavigationManager>().Navigated.Advise(lifetime.Lifetime, range =>
        {
          target = range;
          navigated.Set();
        });
        var toCode = snapshot.Get<INavigateToCode>();
        // The last frame is native, so there is no code to go to.
        Assert.False(toCode.CanNavigate(new FunctionUIDm(Frames.Length - 1, true)));
        toCode.Navigate(Fuid(snapshot.Get<INavigationInfoProviderMerged>(), "Work(float64)"), true);
        DotTraceHost.Await(navigated, "the navigation to code");
        Assert.Equal(file, target.File);
        // The target is the start of the double overload's name, not of the int one.
        Assert.Equal(Source.IndexOf("Work(double", StringComparison.Ordinal), target.Offset);
      }
    }

    [Fact]
    public void CodeMatchesSnapshotFunctionsByTypeNameAndParameterTypes()
    {
      var (host, solution) = OpenApp();
      using (host)
      using (var lifetime = new LifetimeDefinition())
      {
        var snapshot = OpenSnapshot(host, solution, lifetime.Lifetime, WriteSnapshot(host, "app.dtp", "/apps/App", "App.dll", Frames));
        var provider = snapshot.Get<INavigationInfoProviderMerged>();
        // Only managed frames can match code.
        var fuids = Enumerable.Range(0, Frames.Length).Select(i => new FunctionUIDm(i, !Frames[i].Contains("!"))).Where(fuid => !fuid.IsNative).ToList();
        var calc = solution.GetPsiServices().GetTypeElements("App.Calc").Single();
        IEnumerable<string> Matches(IDeclaredElement element)
        {
          // Properties and lambdas are matched against namespace tree nodes, other functions
          // against the function ids.
          var points = element is IProperty ? new PropertyNavigationAlgorithm(provider).GetMatchedNavigationPoints(element, Nodes(snapshot, "App.Calc.get_Total"))
            : element is IAnonymousMethod ? new LambdaNavigationAlgorithm(provider).GetMatchedNavigationPoints(element, Nodes(snapshot, "App.Calc"))
            : NavigationUtils.GetMatchedNavigationPoints((IFunction) element, provider, fuids);
          return points.Select(point => Frames[point.Fuid.Id] + " " + point.Name).ToList();
        }

        var overloads = calc.GetMembers().OfType<IFunction>().Where(f => f.ShortName == "Work").ToList();
        // The parameter types decide: Work(double) matches only the float64 frame, not
        // Work(int32).
        Assert.Equal(new[] { "App!App.Calc.Work(float64) Calc.Work" }, Matches(overloads.Single(f => f.Parameters[0].Type.GetClrName().FullName == "System.Double")));
        Assert.Equal(new[] { "App!App.Calc..ctor() Calc..ctor" }, Matches(calc.GetMembers().OfType<IFunction>().Single(f => f.ShortName == ".ctor")));
        Assert.Equal(new[] { "App!App.Calc.get_Total() Calc.get_Total" }, Matches(calc.GetMembers().OfType<IProperty>().Single()));
        // a lambda in a static field's initializer is the static constructor's; the one in Work(int) is Work's
        var file = solution.GetPsiServices().GetPsiFile(FileSystemPath.Parse(Path.Combine(host.Folder, "App", "Calc.cs")));
        IDeclaredElement Lambda(string text) => file.FindNodeAt(Source.IndexOf(text, StringComparison.Ordinal))
          .GetContainingNode<JetBrains.ReSharper.Psi.CSharp.Tree.ILambdaExpression>(true).DeclaredElement;
        Assert.Equal(new[] { "App!App.Calc+<>c.<.cctor>b__5_0(int32) Calc.lambda_0" }, Matches(Lambda("x * 2")));
        Assert.Equal(new[] { "App!App.Calc+<>c.<Work>b__3_0(int64) Calc.Work.lambda_0" }, Matches(Lambda("i * i")));
        // The search name has no parameters, so both overloads share it.
        Assert.Equal(new[] { "App.Calc.Work" }, NavigationUtils.GetSearchNames(overloads[0]));
      }
    }

    private static IEnumerable<JetBrains.Common.Util.SignatureTree.INamespaceTreeNode> Nodes(IComponentContainerHolder snapshot, string name)
    {
      IEnumerable<JetBrains.Common.Util.SignatureTree.INamespaceTreeNode> nodes = null;
      // The nodes are taken inside the callback; they stay null unless it ran before the call
      // returned.
      snapshot.Get<JetBrains.DotTrace.Features.NamespaceTree.INamespaceTreeBuildingManager>().ExecuteWithNamespaceTree(tree => nodes = tree.GetNodes(name).ToList());
      return nodes;
    }
  }
}
