using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DPA.Plugin.Model;
using JetBrains.Application.Threading;
using JetBrains.Collections.Viewable;
using JetBrains.DPA.Ide.Core.SolutionComponents;
using JetBrains.Host;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features;
using JetBrains.Rider.Model;

namespace Tests.Dpa
{
  /// <summary>
  /// DPA in the IDE as the host starts it with a solution (003's entry point, its scope configurators and 001's Rider
  /// extension); the test plays the Rider frontend through the frontend's copy of the solution's DPA model.
  /// </summary>
  public sealed class DpaIde : IDisposable
  {
    /// <summary>
    /// A generous wait, so a lost event fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan ourEventTimeout = TimeSpan.FromMinutes(2);
    /// <summary>The solution's active configuration, as the frontend names it.</summary>
    public static readonly RdConfigurationAndPlatform Configuration = new RdConfigurationAndPlatform("Debug", "Any CPU");

    /// <summary>The source the issues of <see cref="WithIssues"/> are in: a large array, and a closure that the code suppresses.</summary>
    public const string Source = @"namespace App
{
  public static class Program
  {
    public static byte[] AllocateLarge()
    {
      return new byte[100000];
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage(""ReSharper.DPA"", ""DPA0004"")]
    public static System.Func<int> Capture(int x)
    {
      return () => x;
    }
  }
}
";

    public DpaIde(TestSolution folder)
    {
      Host = new HostEnvironment(HostEnvironment.PluginAssemblies);
      // Subscribed before the solution opens, so what the frontend is sent while it opens is kept
      // too.
      Host.Shell.GetComponent<SolutionModel>().FrontendReceived.Advise(Host.Shell.Lifetime, Received.Enqueue);
      Solution = Host.OpenSolution(folder.Folder);
      Frontend = Solution.GetProtocolSolution().Frontend.GetDpaModel();
    }

    public HostEnvironment Host { get; }
    public ISolution Solution { get; }
    /// <summary>The frontend's copy of the DPA model.</summary>
    public DpaModel Frontend { get; }
    /// <summary>The backend's model, whose tabs hold the controls themselves (the frontend gets them printed).</summary>
    public DpaModel Backend => Solution.GetComponent<DpaModelContainer>().Model;
    /// <summary>What reached the frontend, as the host prints it.</summary>
    public ConcurrentQueue<string> Received { get; } = new ConcurrentQueue<string>();

    /// <summary>A solution whose project holds <see cref="Source"/>, and whose DPA storage holds an issue of its active
    /// configuration in each of its two methods (60 MB each).</summary>
    public static TestSolution WithIssues(out string file)
    {
      var folder = new TestSolution();
      file = Path.Combine(folder.ProjectFolder, "Program.cs");
      File.WriteAllText(file, Source);
      using var host = DpaStorage.HostWithoutDpa();
      using var storage = new DpaStorage(host, host.OpenSolution(folder.Folder), "Debug|Any CPU");
      storage.WriteArchivedIssue("AllocateLarge", declaringType: "App.Program", signature: "unsigned int8[]  ()", sequencePoint: SequencePoint(storage, file, "return new byte[100000];"));
      // The closure is stored as well, but the source suppresses it, so only one issue shows.
      storage.WriteArchivedIssue("Capture", IssueType.Closure, "App.Program+<>c__DisplayClass1_0", "App.Program", "class System.Func`1<int32>  (int32)",
        SequencePoint(storage, file, "return () => x;"));
      return folder;
    }

    private static DPA.Plugin.Model.Id.SequencePointId SequencePoint(DpaStorage storage, string file, string statement)
    {
      var lines = File.ReadAllLines(file);
      // If the statement is missing, FindIndex gives -1 and the lookup below throws.
      var line = Array.FindIndex(lines, text => text.Contains(statement));
      var column = lines[line].IndexOf(statement, StringComparison.Ordinal) + 1;
      return storage.WriteSequencePoint(file, line + 1, column, column + statement.Length);
    }

    /// <summary>Completes when the frontend's status bar shows the tooltip.</summary>
    public Task WhenStatus(string tooltip) => When(Frontend.StatusBarState, state => state?.Tooltip == tooltip);

    /// <summary>Completes with the source's first value that passes the predicate, now or later.</summary>
    public static Task<T> When<T>(ISource<T> source, Func<T, bool> predicate)
    {
      // The continuation does not run inside the source's callback.
      var reached = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
      // Never unadvised; TrySetResult ignores the values that pass after the first.
      source.Advise(Lifetime.Eternal, value =>
      {
        if (predicate(value)) reached.TrySetResult(value);
      });
      // Fails with a TimeoutException after two minutes.
      return reached.Task.WaitAsync(ourEventTimeout);
    }

    /// <summary>Lets the main thread run what is queued to it by now.</summary>
    public void RunMainThread() => Host.Shell.GetComponent<IShellLocks>().Dispatcher.Invoke("Test", () => { });

    public void Dispose() => Host.Dispose();
  }
}
