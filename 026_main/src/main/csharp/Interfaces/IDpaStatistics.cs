/*
 * Tracks one activity identified by a string.
 */
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Interfaces {
  public interface IDpaStatistics {
    void TrackActivity(string activityId);
  }
}
