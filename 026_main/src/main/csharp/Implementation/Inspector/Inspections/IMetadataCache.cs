/*
 * Caches methods and sequence points. Each Persist returns the stored model, and each Get looks a
 * model up by its id.
 */
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Implementation.Inspector.Inspections {
  
  public interface IMetadataCache {
    Method PersistMethod(Method method);
    Method GetMethod(MethodId id);

    SequencePoint PersistSequencePoint(SequencePoint sequencePoint);
    SequencePoint GetSequencePoint(SequencePointId id);
  }
}
