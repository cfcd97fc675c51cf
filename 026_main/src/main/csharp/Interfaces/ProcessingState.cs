/*
 * Two-value state used by the issue, inspection and suspicion providers: Processing while work is
 * under way and Ready once it is done.
 */
namespace DPA.Plugin.Interfaces {
  public enum ProcessingState {
    Processing,
    Ready
  }
}
