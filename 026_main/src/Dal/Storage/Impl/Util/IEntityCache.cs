/*
 * Id-keyed cache whose Persist returns the stored value itself and whose Get looks a value up by
 * its struct id.
 */
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Dal.Storage.Impl.Util {
  public interface IEntityCache<TId, TValue>
    where TId : struct, IId {
    TValue Persist(TValue value);
    TValue Get(TId id);
  }
}
