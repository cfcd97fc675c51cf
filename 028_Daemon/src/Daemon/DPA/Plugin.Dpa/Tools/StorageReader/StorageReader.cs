/*
 * Opens an on-disk key-value database under a storage path and exposes its string table plus one
 * entry per build configuration. The constructor opens the store and binds the string map directly
 * to it. It then reads the build-configuration map once and wraps each key/value pair in a
 * BuildConfiguration that gets the same database handle. The BuildConfiguration fields are sorted
 * persistent maps keyed by typed ids, declared here without initializers.
 */
using System.Collections.Generic;
using DPA.Plugin.Dal;
using BuildConfigurationInfo = DPA.Plugin.Model.BuildConfigurationInfo;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Application.PersistentMap;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Access;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.PersistentMap;

namespace JetBrains.DPA.StorageReader
{
  public partial class StorageReader
  {

    /// <summary>
    /// The opened database. It is kept so the constructor can pass the same handle to every
    /// BuildConfiguration it creates.
    /// </summary>
    private readonly IKeyValueDb myDb;

    public readonly IDictionary<StringId, string> String;
    public readonly IDictionary<BuildConfigurationId, BuildConfiguration> BuildConfigurations;

    public StorageReader(Lifetime lifetime, [NotNull] FileSystemPath storagePath)
    {
      // The open is bound to the given lifetime, takes a mutex, applies validity checks with the
      // given tag, and places the data in a "Db" subfolder of storagePath.
      var openResult = new DbDriverManager().GetDriver().OpenDb(
        lifetime,
        DbOpenParams
          .Create(storagePath, new TaskHost(lifetime, ReentrancyGuard.Current))
          .WithMutexAcquire()
          .WithDbOpenError(default(DbErrorDuringCreationAction))
          .WithValidityChecks("3:net203")
          .WithSubfolder("Db"));
      myDb = openResult.Db;

      // Unlike BuildConfigurations, this field holds the map object returned by the database
      // rather than a copied dictionary.
      String = myDb.GetMap(
        "stringValues",
        StringId.UnsafeMarshaller,
        UnsafeMarshallers.UnicodeStringMarshaller);

      // This is a plain in-memory dictionary filled once here, so configurations written to the
      // store afterwards do not appear in it.
      BuildConfigurations = new Dictionary<BuildConfigurationId, BuildConfiguration>();
      foreach (var pair in myDb.GetMap(
        "BuildConfigurations",
        UnsafeMarshallers.UnicodeStringMarshaller,
        UnsafeMarshallers.UnicodeStringMarshaller))
      {
        // Each stored pair becomes an id from its key and a name from its value.
        var info = new BuildConfigurationInfo
        {
          Identity = new BuildConfigurationId(pair.Key),
          Name = pair.Value
        };
        BuildConfigurations.Add(info.Identity, new BuildConfiguration(info, myDb));
      }
    }

    public partial class BuildConfiguration
    {
      public readonly BuildConfigurationInfo Info;

      public IPersistentSortedMap<ModuleId, Module> Module;
      public IPersistentSortedMap<MethodId, Method> Method;
      public IPersistentSortedMap<DocumentId, Document> Document;
      public IPersistentSortedMap<MethodNamePartsId, MethodNameParts> MethodNamePart;
      public IPersistentSortedMap<SequencePointId, SequencePoint> SequencePoint;
      public IPersistentSortedMap<StackFrameId, StackFrame> StackFrame;
      public IPersistentSortedMap<StackTraceId, StackTrace> StackTrace;
      public IPersistentSortedMap<OccurrenceId, Occurrence> Suspicion;
      public IPersistentSortedMap<SessionId, SessionInfo> SessionInfo;
      public IPersistentSortedMap<IssueId, Issue> Issue;

      public IPersistentSortedMap<int, IssueId[]> MatcherHash;

      public IPersistentSortedMap<IssueId, IssueId> ExcludedIssue;
      public IPersistentSortedMap<IssueId, MethodInstanceId[]> ActualIssue;
      public IPersistentSortedMap<MethodInstanceId, MethodInstance> MethodInstance;
      public IPersistentSortedMap<ModuleInstanceId, ModuleInstance> ModuleInstance;
      public IPersistentSortedMap<ModuleInstanceId, Dictionary<MetadataToken, MethodBodyHash>> ModuleHash;
      
    }

  }
}
