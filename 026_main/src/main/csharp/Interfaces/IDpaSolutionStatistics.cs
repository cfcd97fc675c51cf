/*
 * Three parameterless usage counters: issues shown in the status bar, UI shown with issues, and
 * issue call stacks opened.
 */
namespace DPA.Plugin.Interfaces {
  public interface IDpaSolutionStatistics
  {
    void IssuesShownInStatusBar();
    void UIShownWithIssuesDetected();
    void IssueCallStackOpened();
  }
}
