using System;
using DPA.Plugin.Dal.Storage.Impl;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Application.PersistentMap;
using JetBrains.Application.Threading;
using JetBrains.Host;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;

namespace Tests.Dpa
{
  /// <summary>The DPA storage of a solution and of one of its build configurations, put together as the DPA scopes do.</summary>
  public sealed class DpaStorage : IDisposable
  {
    private readonly LifetimeDefinition myLifetime = new LifetimeDefinition();

    public DpaStorage(HostEnvironment host, ISolution solution, string configuration = "Debug|AnyCPU")
    {
      var lifetime = myLifetime.Lifetime;
      Location = new StorageLocation(solution.GetComponent<ISolutionCaches>());
      var storage = new Storage(lifetime, Location, host.Shell.GetComponent<DbDriverManager>(), host.Shell.GetComponent<IShellLocks>());
      var ids = new IdGenerator(lifetime, storage);
      Strings = new StringStorage(lifetime, storage, ids);
      Processes = new ProcessesStorage(lifetime, storage);
      var scope = storage.GetBuildConfigurationStorageScope(new BuildConfigurationInfo { Identity = new BuildConfigurationId(configuration), Name = configuration });
      Metadata = new MetadataStorage(lifetime, scope, ids);
      Suspicions = new SuspicionStorage(lifetime, scope, ids);
      Issues = new IssueStorage(lifetime, scope, ids);
      Archive = new OutdaterArchiveStorage(lifetime, scope, ids);
    }

    public Lifetime Lifetime => myLifetime.Lifetime;
    public StorageLocation Location { get; }
    public StringStorage Strings { get; }
    public ProcessesStorage Processes { get; }
    public MetadataStorage Metadata { get; }
    public SuspicionStorage Suspicions { get; }
    public IssueStorage Issues { get; }
    public OutdaterArchiveStorage Archive { get; }

    /// <summary>Closes the database.</summary>
    public void Dispose() => myLifetime.Terminate();
  }
}
