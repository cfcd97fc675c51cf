/*
 * Decides from a process name whether that process passes the filter.
 */
using DPA.Plugin.Model;

namespace DPA.Plugin.Implementation {
  public interface IProcessFilterService {
    bool PassFilter(string processName);
  }
}
