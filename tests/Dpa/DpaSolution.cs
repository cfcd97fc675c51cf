using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Armature;
using DPA.Plugin.Assembler;
using DPA.Plugin.Dal.Storage;
using DPA.Plugin.Dal.Storage.Impl;
using DPA.Plugin.EtwStreamingDal;
using DPA.Plugin.Implementation;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using DPA.Plugin.SolutionComponents;
using JetBrains.Application.Components;
using JetBrains.Application.PersistentMap;
using JetBrains.Application.Threading;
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
  /// DPA put together as the IDE puts it: the host's solution, its DPA scope (set up as 003's and 001's configurators
  /// do, from the host's components) and the scope of one build configuration.
  /// </summary>
  public sealed class DpaSolution : IDisposable
  {
    private readonly TestSolution mySolutionFolder = new TestSolution();
    private readonly LifetimeDefinition myLifetime = new LifetimeDefinition();

    public DpaSolution(IThresholdSettings thresholds = null, IFilterSettings filters = null)
    {
      Host = new HostEnvironment(HostEnvironment.PluginAssemblies);
      Solution = Host.OpenSolution(mySolutionFolder.Folder);
      Scope = new DpaSolutionScope(myLifetime.Lifetime, new Configurator(Solution.GetComponent<IComponentContainer>(), thresholds, filters));
      Configuration = (BuildConfigurationCachedScope) Scope.GetBuildConfigurationCachedScope(
        new BuildConfigurationInfo { Identity = new BuildConfigurationId("Debug|AnyCPU"), Name = "Debug" });
    }

    public HostEnvironment Host { get; }
    public ISolution Solution { get; }
    public DpaSolutionScope Scope { get; }
    public BuildConfigurationCachedScope Configuration { get; }
    public string StoragePath => Solution.GetComponent<ISolutionCaches>().GetCacheFolder().Combine("DPA").FullPath;

    public T Build<T>() => Configuration.Builder.Build<T>();

    /// <summary>Completes when the state provider gives the value (now, or later).</summary>
    public static Task WhenValue<T>(IDataProvider<T> provider, T value)
    {
      var reached = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      provider.SubscribeFirst(Lifetime.Eternal, state => Equals(state, value), _ => reached.TrySetResult(true));
      return reached.Task;
    }

    /// <summary>Completes with a session's stream header when the collector has begun writing it.</summary>
    public Task<SessionHeader> NextSessionHeader()
    {
      var header = new TaskCompletionSource<SessionHeader>(TaskCreationOptions.RunContinuationsAsynchronously);
      var added = Lifetime.Define(myLifetime.Lifetime);
      Build<ISessionsControllerFacade>().Sessions.AddRemove.Advise(added.Lifetime, args =>
      {
        if (args.Action != JetBrains.Collections.Viewable.AddRemove.Add || args.Value is not IEtwSession session) return;
        added.Terminate();
        session.StreamingDataProvider.OnSessionHeader.Advise(myLifetime.Lifetime, value => header.TrySetResult(value));
      });
      return header.Task;
    }

    /// <summary>Completes when every session has ended and the issues are ready.</summary>
    public Task WhenIssuesReady() => WhenValue(Build<DPA.Plugin.Interfaces.Services.IReadyIssuesProvider>().State, ProcessingState.Ready);

    public void Dispose()
    {
      myLifetime.Terminate();
      Host.Dispose();
      mySolutionFolder.Dispose();
    }

    private sealed class Configurator : IDpaScopeConfigurator
    {
      private readonly IComponentContainer myContainer;
      private readonly IThresholdSettings myThresholds;
      private readonly IFilterSettings myFilters;

      public Configurator(IComponentContainer container, IThresholdSettings thresholds, IFilterSettings filters)
      {
        myContainer = container;
        myThresholds = thresholds;
        myFilters = filters;
      }

      public void SetupDpaScope(DpaSolutionScope scope)
      {
        var builder = scope.Builder;
        builder.InjectFromContainer<IShellLocks>(myContainer);
        builder.InjectFromContainer<ISolution>(myContainer);
        builder.InjectFromContainer<ISolutionCaches>(myContainer);
        builder.InjectFromContainer<DbDriverManager>(myContainer);
        builder.InjectFromContainer<ITaskSchedulerManager>(myContainer);
        builder.InjectFromContainer<IDpaStatistics>(myContainer);
        builder.Treat<IThresholdSettings>().AsInstance(myThresholds);
        builder.Treat<IFilterSettings>().AsInstance(myFilters);
        builder.Treat<IStorageLocation>().AsCreated<StorageLocation>().AsSingleton();
      }

      public void SetupBuildConfigurationCachedScope(BuildConfigurationCachedScope scope)
      {
        BuildConfigurationSolutionScopeBuilder.RegisterBackendBuildConfigurationCashedScopeComponents(scope.Builder);
        BuildConfigurationSolutionScopeBuilder.Init(scope);
      }

      public void SetupBuildConfigurationPresentationScope(BuildConfigurationPresentationScope scope)
      {
      }
    }
  }

  /// <summary>The program the DPA tests watch (Sample/Allocations.cs), compiled once with its portable PDB.</summary>
  public static class DpaSampleProgram
  {
    private static readonly Lazy<string> ourPath = new Lazy<string>(Compile);

    public static string Path => ourPath.Value;

    public static Process Start(string arguments, bool underDpa = false)
    {
      var startInfo = new ProcessStartInfo("dotnet", $"\"{Path}\" {arguments}") { RedirectStandardInput = true, RedirectStandardOutput = true };
      return Process.Start(startInfo)!;
    }

    private static string Compile()
    {
      var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dpa-sample-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      var source = System.IO.Path.Combine(AppContext.BaseDirectory, "Dpa", "Sample", "Allocations.cs");
      var tree = CSharpSyntaxTree.ParseText(SourceText.From(File.ReadAllText(source), System.Text.Encoding.UTF8), path: source);
      var compilation = CSharpCompilation.Create("Allocations", new[] { tree }, SampleAssembly.FrameworkReferences(),
        new CSharpCompilationOptions(OutputKind.ConsoleApplication, optimizationLevel: OptimizationLevel.Debug));
      var path = System.IO.Path.Combine(folder, "Allocations.dll");
      using (var pe = File.Create(path))
      using (var pdb = File.Create(System.IO.Path.ChangeExtension(path, ".pdb")))
      {
        var result = compilation.Emit(pe, pdb, options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb,
          pdbFilePath: System.IO.Path.ChangeExtension(path, ".pdb")));
        if (!result.Success) throw new InvalidOperationException(string.Join("\n", result.Diagnostics));
      }
      File.WriteAllText(System.IO.Path.ChangeExtension(path, ".runtimeconfig.json"),
        $"{{\"runtimeOptions\":{{\"tfm\":\"net{Environment.Version.Major}.0\",\"framework\":{{\"name\":\"Microsoft.NETCore.App\",\"version\":\"{Environment.Version}\"}}}}}}");
      return path;
    }
  }
}
