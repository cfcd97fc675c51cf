/*
 * Pairs a stored item's identifier with its value in an immutable struct.
 */
namespace DPA.Plugin.Dal.Storage.Impl.Util
{
  public struct PersistedItem<TId, TValue>
  {
    public TId Id { get; }
    public TValue Value { get; }

    public PersistedItem(TId id, TValue value)
    {
      Id = id;
      Value = value;
    }
  }
}
