/*
 * Stores strings under StringIds. PersistString returns the id paired with its string as a
 * PersistedItem, and LoadString reads the string back by id.
 */
using DPA.Plugin.Dal.Storage.Impl.Util;
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Dal.Storage {
  public interface IStringStorage {
    PersistedItem<StringId, string> PersistString(string @string);
    string LoadString(StringId id);

    void LogStatistics();
  }
}
