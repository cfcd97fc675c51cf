using System;
using System.IO;
using System.Security.Cryptography;
using Dal = DPA.Plugin.Dal;
using DPA.Plugin.Dal.Storage.Impl;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using DPA.Plugin.Settings;
using JetBrains.Application.PersistentMap;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Host;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Debug;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;

namespace Tests.Dpa
{
  /// <summary>The DPA storage of a solution and of one of its build configurations, put together as the DPA scopes do.</summary>
  public sealed class DpaStorage : IDisposable
  {
    /// <summary>
    /// The storages built in the constructor all live on this definition. Dispose terminates it,
    /// and that closes the database.
    /// </summary>
    private readonly LifetimeDefinition myLifetime = new LifetimeDefinition();

    public DpaStorage(HostEnvironment host, ISolution solution, string configuration = "Debug|AnyCPU")
    {
      var lifetime = myLifetime.Lifetime;
      // The storage files sit in the solution's caches, so a second instance over the same
      // solution reopens the same database.
      Location = new StorageLocation(solution.GetComponent<ISolutionCaches>());
      var storage = new Storage(lifetime, Location, host.Shell.GetComponent<DbDriverManager>(), host.Shell.GetComponent<IShellLocks>());
      // The id generator is shared by every storage that persists entities, so ids stay distinct
      // across strings, metadata, suspicions and issues.
      var ids = new IdGenerator(lifetime, storage);
      Strings = new StringStorage(lifetime, storage, ids);
      Processes = new ProcessesStorage(lifetime, storage);
      // The configuration string serves as both identity and name. Two instances with the same
      // string share one scope.
      var scope = storage.GetBuildConfigurationStorageScope(new BuildConfigurationInfo { Identity = new BuildConfigurationId(configuration), Name = configuration });
      Metadata = new MetadataStorage(lifetime, scope, ids);
      Suspicions = new SuspicionStorage(lifetime, scope, ids);
      Issues = new IssueStorage(lifetime, scope, ids);
      Archive = new OutdaterArchiveStorage(lifetime, scope, ids);
    }

    /// <summary>A host whose DPA feature is off (as its setting is written before a solution opens): the test opens the
    /// storage, or puts the DPA scopes together, itself.</summary>
    public static HostEnvironment HostWithoutDpa()
    {
      var host = new HostEnvironment(HostEnvironment.PluginAssemblies);
      // The setting is written application-wide before a solution opens. The plugin's own
      // components then leave the storage alone, and tests can open it themselves.
      host.Shell.GetComponent<ISettingsStore>().BindToContextTransient(ContextRange.ApplicationWide).SetValue((DpaSettings key) => key.IsEnabled, false);
      return host;
    }

    public Lifetime Lifetime => myLifetime.Lifetime;
    public StorageLocation Location { get; }
    public StringStorage Strings { get; }
    public ProcessesStorage Processes { get; }
    public MetadataStorage Metadata { get; }
    public SuspicionStorage Suspicions { get; }
    public IssueStorage Issues { get; }
    public OutdaterArchiveStorage Archive { get; }

    /// <summary>Writes an issue as a session leaves it, 60 MB allocated by the method (of the type, with the ETW signature,
    /// at the sequence point), and as the configuration's archive keeps it: alive while its method is unchanged.</summary>
    public IssueId WriteArchivedIssue(string method, IssueType type = IssueType.Loh, string allocatedType = "System.Byte[]",
      string declaringType = "DpaSample.Program", string signature = "void  ()", SequencePointId? sequencePoint = null)
    {
      StringId String(string value) => Strings.PersistString(value).Id;
      var module = Metadata.Modules.Persist(new Dal.Module(String("Allocations.dll")));
      var nameParts = Metadata.MethodNameParts.Persist(new Dal.MethodNameParts(String(declaringType), String(method), String(signature)));
      var frame = Suspicions.StackFrames.Persist(new Dal.StackFrame(Metadata.Methods.Persist(new Dal.Method(nameParts, module)), sequencePoint ?? SequencePointId.Empty, 0));
      var session = Suspicions.Sessions.Persist(new Dal.SessionInfo(String("Allocations"), String("/tmp/Allocations.dll"), DateTime.UtcNow));
      // 60 << 20 = 62,914,560 bytes, which is 60 MB.
      var occurrence = Suspicions.Occurrences.Persist(new Dal.Occurrence(session, 60 << 20));
      // string.GetHashCode is randomized per process on .NET Core, so this matcher hash differs
      // from run to run. It is stable only within one run.
      var issue = Issues.CreateIssue(new Dal.Issue(type, occurrence, Suspicions.StackTraces.Persist(new Dal.StackTrace(new[] { frame })),
        new Dal.IssueMatcherHash(method.GetHashCode()), String(allocatedType)));
      var moduleInstance = Archive.CreateModuleInstance(new Dal.ModuleInstance(Guid.NewGuid(), String("Allocations.dll")));
      // Body hash 1 is the method's state recorded in the archive. The issue stays active against
      // this method instance.
      Archive.AddActiveIssue(issue, new[] { Archive.CreateMethodInstance(new Dal.MethodInstance(String(declaringType), String(method), moduleInstance, new Dal.MethodBodyHash(1))) });
      return issue;
    }

    /// <summary>Writes the sequence point of a line's columns (from 1) in the file, with the file's checksum.</summary>
    public SequencePointId WriteSequencePoint(string file, int line, int startColumn, int endColumn)
    {
      // The file must exist. Its SHA-1 over the current bytes becomes the document checksum.
      var document = Metadata.Documents.Persist(new Dal.Document(Strings.PersistString(file).Id, HashAlgorithms.Sha1, SHA1.HashData(File.ReadAllBytes(file))));
      // Start and end lie on the same line, so the sequence point covers only the given columns.
      return Metadata.SequencePoints.Persist(new Dal.SequencePoint(new DocumentPosition(line, startColumn, line, endColumn), document));
    }

    /// <summary>Closes the database.</summary>
    public void Dispose() => myLifetime.Terminate();
  }
}
