/*
 * Carries a suspected allocation problem without any id: its issue type, the runtime stack trace,
 * the allocated type name and the total amount, all fixed at construction.
 */
namespace DPA.Plugin.Model.Runtime {
  public class Suspicion {
    public Suspicion(IssueType issueType, RuntimeStackTrace runtimeStackTrace, string allocatedTypeName, long totalAmount) {
      IssueType = issueType;
      RuntimeStackTrace = runtimeStackTrace;
      AllocatedTypeName = allocatedTypeName;
      TotalAmount = totalAmount;
    }

    public IssueType IssueType { get; }
    public string AllocatedTypeName { get; }

    public long TotalAmount { get; }
    public RuntimeStackTrace RuntimeStackTrace { get; }
  }
}
