/*
 * Records the total amount measured for an issue in one session; only the id can be changed after
 * construction.
 */
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Model {
  public class Occurrence {
    public OccurrenceId Id { get; set; }
    public long TotalAmount { get; }
    public SessionInfo SessionInfo { get; }

    public Occurrence(OccurrenceId id, long totalAmount, SessionInfo sessionInfo) {
      Id = id;
      TotalAmount = totalAmount;
      SessionInfo = sessionInfo;
    }
  }
}
