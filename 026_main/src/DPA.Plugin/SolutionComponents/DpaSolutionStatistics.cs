/*
 * Reports three solution-level usage events through the shell usage statistics, each at most once
 * per component instance. Every method checks its own flag first and sets that flag only after
 * tracking, so repeated calls do nothing.
 */
using DPA.Plugin.Interfaces;
using JetBrains.ProjectModel;

namespace DPA.Plugin.SolutionComponents;

[SolutionComponent]
public class DpaSolutionStatistics : IDpaSolutionStatistics
{
    private readonly IDpaStatistics myDpaStatistics;
    
    private bool myIssuesShownInStatusBarAlreadyReported;
    private bool myUIShownWithIssuesDetectedAlreadyReported;
    private bool myIssueCallStackOpenedAlreadyReported;

    public DpaSolutionStatistics(IDpaStatistics dpaStatistics)
    {
        myDpaStatistics = dpaStatistics;
    }

    public void IssuesShownInStatusBar()
    {
        if (myIssuesShownInStatusBarAlreadyReported)
            return;
        // If tracking throws, the flag stays unset, and the next call tries to report again.
        myDpaStatistics.TrackActivity("Issues shown in status bar");
        myIssuesShownInStatusBarAlreadyReported = true;
    }

    public void UIShownWithIssuesDetected()
    {
        if (myUIShownWithIssuesDetectedAlreadyReported)
            return;
        myDpaStatistics.TrackActivity("UI shown with issues detected");
        myUIShownWithIssuesDetectedAlreadyReported = true;
    }

    public void IssueCallStackOpened()
    {
        if (myIssueCallStackOpenedAlreadyReported)
            return;
        myDpaStatistics.TrackActivity("Issue call stack opened");
        myIssueCallStackOpenedAlreadyReported = true;
    }
}
