using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DPA.Plugin.Assembler;
using DPA.Plugin.EtwStreamingDal;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Interfaces.Services;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Application.Components;
using JetBrains.DPA.Ide.Core.Assembler;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Host;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;
using Tests.DebuggerSymbols;

namespace Tests.Dpa
{
  /// <summary>
  /// DPA put together as the IDE puts it: the host's solution, its DPA scope (set up by 003's and 001's scope
  /// configurators from the host's components, as 003's entry point does, which stays idle here) and the scope of the
  /// solution's active build configuration.
  /// </summary>
  public sealed class DpaSolution : IDisposable
  {
    /// <summary>
    /// The solution's Debug|Any CPU configuration, the same one DpaIde's tests use.
    /// </summary>
    public const string ConfigurationId = "Debug|Any CPU";
    /// <summary>How long an awaited event may take before the test fails rather than hangs.</summary>
    private static readonly TimeSpan ourEventTimeout = TimeSpan.FromMinutes(2);
    private readonly LifetimeDefinition myLifetime = new LifetimeDefinition();
    private readonly TestSolution myOwnFolder;

    public DpaSolution(TestSolution folder = null)
    {
      // Only a folder made here is disposed with this solution; a given one stays with the caller.
      Folder = folder ?? (myOwnFolder = new TestSolution());
      Host = DpaStorage.HostWithoutDpa();
      Solution = Host.OpenSolution(Folder.Folder);
      var container = Solution.GetComponent<IComponentContainer>();
      Scope = new DpaSolutionScope(myLifetime.Lifetime, new CommonIdeDpaScopeConfigurator(container, container.GetComponent<IDpaScopeConfigurator>()));
      Configuration = (BuildConfigurationCachedScope) Scope.GetBuildConfigurationCachedScope(
        new BuildConfigurationInfo { Identity = new BuildConfigurationId(ConfigurationId), Name = "Debug" });
    }

    public TestSolution Folder { get; }
    public HostEnvironment Host { get; }
    public ISolution Solution { get; }
    public DpaSolutionScope Scope { get; }
    public BuildConfigurationCachedScope Configuration { get; }
    public Lifetime Lifetime => myLifetime.Lifetime;

    /// <summary>The database as the storage reader takes it.</summary>
    public string StoragePath => Solution.GetComponent<ISolutionCaches>().GetCacheFolder().Combine("DPA").FullPath + ".00";

    public T Build<T>() => Configuration.Builder.Build<T>();

    /// <summary>
    /// A new list on each read: a snapshot, not a live view.
    /// </summary>
    public List<Issue> Issues => Build<IReadyIssuesProvider>().ActualIssues.Values.ToList();

    /// <summary>Completes when every session has ended and the issues are final (at first: when the configuration is loaded).</summary>
    public Task WhenIssuesReady() => WhenValue(Build<IReadyIssuesProvider>().State, state => state == ProcessingState.Ready);

    /// <summary>Completes when the provider gives a value that passes the predicate, now or later.</summary>
    public static Task WhenValue<T>(IDataProvider<T> provider, Func<T, bool> predicate)
    {
      var reached = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      // Only the first value that passes completes the task; the subscription is never removed.
      provider.SubscribeFirst(Lifetime.Eternal, predicate, _ => reached.TrySetResult(true));
      return reached.Task.WaitAsync(ourEventTimeout);
    }

    /// <summary>Completes with the stream header of the next session once the collector writes its stream; fails if the
    /// session ends without one.</summary>
    public Task<SessionHeader> NextSessionHeader()
    {
      var header = new TaskCompletionSource<SessionHeader>(TaskCreationOptions.RunContinuationsAsynchronously);
      // Ended at the first added session, so only the next session is taken. Removals and non-ETW
      // sessions are skipped without ending the wait.
      var waiting = Lifetime.Define(myLifetime.Lifetime);
      Build<ISessionsControllerFacade>().Sessions.AddRemove.Advise(waiting.Lifetime, args =>
      {
        if (args.Action != JetBrains.Collections.Viewable.AddRemove.Add || args.Value is not IEtwSession session) return;
        waiting.Terminate();
        // Advised on the solution's lifetime, since the waiting one has just ended.
        session.StreamingDataProvider.OnSessionHeader.Advise(myLifetime.Lifetime, value => header.TrySetResult(value));
        session.StreamingDataProvider.StreamingFinished.Advise(myLifetime.Lifetime,
          _ => header.TrySetException(new InvalidOperationException("The session ended without a stream header")));
      });
      return header.Task.WaitAsync(ourEventTimeout);
    }

    /// <summary>Attaches DPA to the sample program run with the arguments, as Rider's attach does; lets it run to its end.</summary>
    public async Task<SessionId> RunAttached(string program, params string[] arguments)
    {
      // Wait comes first, so the sample holds at its input line until the session streams. The
      // header is asked for before the session starts.
      var process = DpaSampleProgram.Start(program, arguments.Prepend("wait"));
      var header = NextSessionHeader();
      var sessionId = await Configuration.StartSessionAsync(new ProcessInfo(program, DpaSampleProgram.ReadPid(process)), true, false, false);
      await header;
      process.StandardInput.WriteLine();
      await process.WaitForExitAsync();
      await WhenIssuesReady();
      return sessionId;
    }

    public void Dispose()
    {
      // The scope and every subscription on it end before the host they were built from is
      // disposed.
      myLifetime.Terminate();
      Host.Dispose();
      myOwnFolder?.Dispose();
    }
  }

  /// <summary>
  /// The program the DPA tests watch (Sample/Allocations.cs), compiled with its portable PDB; also as changed by the
  /// symbol CHANGED (another body for one of its methods).
  /// </summary>
  public static class DpaSampleProgram
  {
    /// <summary>
    /// Compiled once per run of the tests; Lazy lets only one thread build it.
    /// </summary>
    private static readonly Lazy<string> ourPath = new Lazy<string>(() => Compile());
    private static readonly Lazy<string> ourChangedPath = new Lazy<string>(() => Compile("CHANGED"));

    public static string Path => ourPath.Value;
    public static string ChangedPath => ourChangedPath.Value;

    public static Process Start(string program, IEnumerable<string> arguments)
    {
      var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
      foreach (var argument in arguments.Prepend(program)) startInfo.ArgumentList.Add(argument);
      return Process.Start(startInfo)!;
    }

    /// <summary>The pid the program prints when it starts.</summary>
    public static int ReadPid(Process process) => int.Parse(process.StandardOutput.ReadLine()!.Split(' ')[1]);

    private static string Compile(params string[] symbols)
    {
      // Each symbol set gets its own folder, so the changed build never overwrites the plain one.
      var folder = System.IO.Path.Combine(AppContext.BaseDirectory, "DpaSample" + string.Concat(symbols));
      Directory.CreateDirectory(folder);
      var source = System.IO.Path.Combine(AppContext.BaseDirectory, "Dpa", "Sample", "Allocations.cs");
      // The tree keeps the source's path, so the PDB's document points at Allocations.cs, which
      // the engine tests check.
      var tree = CSharpSyntaxTree.ParseText(SourceText.From(File.ReadAllText(source), System.Text.Encoding.UTF8),
        new CSharpParseOptions(preprocessorSymbols: symbols), source);
      var compilation = CSharpCompilation.Create("Allocations", new[] { tree }, SampleAssembly.FrameworkReferences(),
        new CSharpCompilationOptions(OutputKind.ConsoleApplication, optimizationLevel: OptimizationLevel.Debug));
      var path = System.IO.Path.Combine(folder, "Allocations.dll");
      var pdbPath = System.IO.Path.ChangeExtension(path, ".pdb");
      // Both files are closed before the runtime config is written, and before anything runs the
      // program.
      using (var pe = File.Create(path))
      using (var pdb = File.Create(pdbPath))
      {
        var result = compilation.Emit(pe, pdb, options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb, pdbFilePath: pdbPath));
        if (!result.Success) throw new InvalidOperationException(string.Join("\n", result.Diagnostics));
      }
      // Dotnet needs this file to run the dll. It names the runtime this test process runs on.
      File.WriteAllText(System.IO.Path.ChangeExtension(path, ".runtimeconfig.json"),
        $"{{\"runtimeOptions\":{{\"tfm\":\"net{Environment.Version.Major}.0\",\"framework\":{{\"name\":\"Microsoft.NETCore.App\",\"version\":\"{Environment.Version}\"}}}}}}");
      return path;
    }
  }
}
