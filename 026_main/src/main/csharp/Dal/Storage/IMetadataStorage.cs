/*
 * Groups the entity stores for modules, methods, documents, method name parts and sequence points,
 * each keyed by its own id type. One call logs their statistics.
 */
using DPA.Plugin.Dal.Storage.Impl.Util;
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Dal.Storage {
  public interface IMetadataStorage {
    IEntityStorage<ModuleId, Module> Modules { get; }
    IEntityStorage<MethodId, Method> Methods { get; }
    IEntityStorage<DocumentId, Document> Documents { get; }
    IEntityStorage<MethodNamePartsId, MethodNameParts> MethodNameParts { get; }
    IEntityStorage<SequencePointId, SequencePoint> SequencePoints { get; }

    void LogStatistics();
  }
}
