/*
 * Stores launched process names as StringIds. TryAddProcessName returns a bool, and
 * GetLaunchedProcesses returns a read-only list.
 */
using System.Collections.Generic;
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Dal.Storage {
  public interface IProcessesStorage {
    bool TryAddProcessName(StringId processName);
    IReadOnlyList<StringId> GetLaunchedProcesses();
  }
}
