/*
 * Creates and exposes five persistent entity stores for module, method, document,
 * method-name-parts and sequence-point records, each built from the same storage scope and
 * lifetime. Every store gets a name, a marshaller for its id type, a marshaller for its record and
 * the matching id source from the id generator. All records except documents are written as raw
 * struct bytes, while documents use their own marshaller.
 */
using DPA.Plugin.Dal.Storage.Impl.Util;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Dal.Storage.Impl
{
    [UsedImplicitly]
    public class MetadataStorage : IMetadataStorage
    {
        private static readonly ILogger ourLogger = Logger.GetLogger<MetadataStorage>();

        public MetadataStorage(Lifetime lifetime, [NotNull] IStorageScope storageScope, [NotNull] IIdGenerator idGenerator)
        {
            // Store names come from nameof of the record type, so renaming a type changes which
            // persisted map the store opens.
            Modules = new PersistentHashMapStorage<ModuleId, Module>(
                lifetime,
                storageScope,
                nameof(Module),
                ModuleId.UnsafeMarshaller,
                Marshallers.StructUnsafeMarshaller<Module>.Instance,
                idGenerator.NextModuleId
            );
            
            Methods = new PersistentHashMapStorage<MethodId, Method>(
                lifetime,
                storageScope,
                nameof(Method),
                MethodId.UnsafeMarshaller,
                Marshallers.StructUnsafeMarshaller<Method>.Instance,
                idGenerator.NextMethodId
            );
            
            // Documents are the one record here not stored as raw struct bytes, so their stored
            // form is governed by Document.UnsafeMarshaller.
            Documents = new PersistentHashMapStorage<DocumentId, Document>(
                lifetime,
                storageScope,
                nameof(Document),
                DocumentId.UnsafeMarshaller,
                Document.UnsafeMarshaller,
                idGenerator.NextDocumentId
            );
            
            MethodNameParts = new PersistentHashMapStorage<MethodNamePartsId, MethodNameParts>(
                lifetime,
                storageScope,
                nameof(MethodNameParts),
                MethodNamePartsId.UnsafeMarshaller,
                Marshallers.StructUnsafeMarshaller<MethodNameParts>.Instance,
                idGenerator.NextMethodNamePartsId
            );
            
            SequencePoints = new PersistentHashMapStorage<SequencePointId, SequencePoint>(
                lifetime,
                storageScope,
                nameof(SequencePoint),
                SequencePointId.UnsafeMarshaller,
                Marshallers.StructUnsafeMarshaller<SequencePoint>.Instance,
                idGenerator.NextSequencePointId
            );
        }

        public IEntityStorage<ModuleId, Module> Modules { get; }
        public IEntityStorage<MethodId, Method> Methods { get; }
        public IEntityStorage<DocumentId, Document> Documents { get; }
        public IEntityStorage<MethodNamePartsId, MethodNameParts> MethodNameParts { get; }
        public IEntityStorage<SequencePointId, SequencePoint> SequencePoints { get; }

        /// <summary>
        /// Writes one verbose log line per store with its entry count.
        /// </summary>
        public void LogStatistics()
        {
            ourLogger.Verbose($"Stored {nameof(Module)} count: {Modules.Count}");
            ourLogger.Verbose($"Stored {nameof(Method)} count: {Methods.Count}");
            ourLogger.Verbose($"Stored {nameof(Document)} count: {Documents.Count}");
            ourLogger.Verbose($"Stored {nameof(MethodNameParts)} count: {MethodNameParts.Count}");
            ourLogger.Verbose($"Stored  {nameof(SequencePoint)} count: {SequencePoints.Count}");
        }
    }
}
