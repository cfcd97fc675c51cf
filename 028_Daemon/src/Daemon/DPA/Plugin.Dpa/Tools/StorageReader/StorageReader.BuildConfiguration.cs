using System.Collections.Generic;
using DPA.Plugin.Dal;
using DPA.Plugin.Dal.Storage.Impl;
using DPA.Plugin.Dal.Storage.Impl.Marshallers;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Application.PersistentMap;
using JetBrains.Metadata.Access;
using JetBrains.Util.PersistentMap;
using BuildConfigurationInfo = DPA.Plugin.Model.BuildConfigurationInfo;

namespace JetBrains.DPA.StorageReader
{
  public partial class StorageReader
  {
    public partial class BuildConfiguration
    {
      /// <summary>Opens the maps that the DPA storages of the configuration write, by the names they give them.</summary>
      public BuildConfiguration([NotNull] BuildConfigurationInfo info, [NotNull] IKeyValueDb db)
      {
        Info = info;
        // Each configuration's maps sit under "bc\" plus its identity, so the same map name in two
        // configurations means two separate maps.
        var scope = new StorageScope(db, @"bc\" + info.Identity);
        // Each name and marshaller here must match those used by the storage that writes the map.
        // Otherwise the stored bytes are read with the wrong layout.
        Module = scope.GetMap("ModuleValues", ModuleId.UnsafeMarshaller, StructUnsafeMarshaller<Module>.Instance);
        Method = scope.GetMap("MethodValues", MethodId.UnsafeMarshaller, StructUnsafeMarshaller<Method>.Instance);
        Document = scope.GetMap("DocumentValues", DocumentId.UnsafeMarshaller, global::DPA.Plugin.Dal.Document.UnsafeMarshaller);
        MethodNamePart = scope.GetMap("MethodNamePartsValues", MethodNamePartsId.UnsafeMarshaller, StructUnsafeMarshaller<MethodNameParts>.Instance);
        SequencePoint = scope.GetMap("SequencePointValues", SequencePointId.UnsafeMarshaller, StructUnsafeMarshaller<SequencePoint>.Instance);
        StackFrame = scope.GetMap("StackFrameValues", StackFrameId.UnsafeMarshaller, StructUnsafeMarshaller<StackFrame>.Instance);
        StackTrace = scope.GetMap("StackTraceValues", StackTraceId.UnsafeMarshaller, global::DPA.Plugin.Dal.StackTrace.UnsafeMarshaller);
        Suspicion = scope.GetMap("OccurrenceValues", OccurrenceId.UnsafeMarshaller, StructUnsafeMarshaller<Occurrence>.Instance);
        SessionInfo = scope.GetMap("SessionInfoValues", SessionId.UnsafeMarshaller, StructUnsafeMarshaller<SessionInfo>.Instance);
        Issue = scope.GetMap("IssueValues", IssueId.UnsafeMarshaller, StructUnsafeMarshaller<Issue>.Instance);
        // Keyed by an int hash. Each value lists every issue id with that hash, so several issues
        // can share one key.
        MatcherHash = scope.GetMap("MatcherHashes", UnsafeMarshallers.IntMarshaller,
          UnsafeMarshallers.GetArrayMarshaller(IssueId.UnsafeMarshaller.Unmarshal, IssueId.UnsafeMarshaller.Marshal));
        ExcludedIssue = scope.GetMap("myExcludedIssueStorage", IssueId.UnsafeMarshaller, IssueId.UnsafeMarshaller);
        // Same name and marshallers as OutdaterArchiveStorage uses for its active issues.
        ActualIssue = scope.GetMap("myActualIssues", IssueId.UnsafeMarshaller,
          UnsafeMarshallers.GetArrayMarshaller(MethodInstanceId.UnsafeMarshaller.Unmarshal, MethodInstanceId.UnsafeMarshaller.Marshal));
        MethodInstance = scope.GetMap("MethodInstance", MethodInstanceId.UnsafeMarshaller, StructUnsafeMarshaller<MethodInstance>.Instance);
        ModuleInstance = scope.GetMap("ModuleInstance", ModuleInstanceId.UnsafeMarshaller, StructUnsafeMarshaller<ModuleInstance>.Instance);
        // Same name and pair marshaller as OutdaterArchiveStorage uses for method body hashes,
        // including the capacity taken from the stored count.
        ModuleHash = scope.GetMap("myModuleHashesStorage", ModuleInstanceId.UnsafeMarshaller, UnsafeMarshallers.GetCollectionMarshaller(
          new KeyValuePairUnsafeMarshaller<MetadataToken, MethodBodyHash>(new MetadataTokenUnsafeMarshaller(), MethodBodyHash.UnsafeMarshaller),
          capacity => new Dictionary<MetadataToken, MethodBodyHash>(capacity)));
      }
    }
  }
}
