/*
 * Routes export progress into Rider's background task host: each AddProgress call wraps the
 * progress model with RiderBackgroundTaskBuilder.FromProgressIndicator and registers it for the
 * given lifetime. The class declares that it hides StatusBarExportProgressSubmitter, and
 * CanAddProgress returns true unconditionally.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Progress;
using JetBrains.DotTrace.Common.ProgressManager;
using JetBrains.DotTrace.Features.Export;
using JetBrains.DotTrace.Features.ShellComponents.Local;
using JetBrains.Lifetimes;
using JetBrains.ReSharper.Host.Features.BackgroundTasks;

namespace JetBrains.DotTrace.Ide.Rider.ShellComponents
{
  [ShellComponent]
  public class BackgroundTaskExportProgressSubmitter : IExportProgressSubmitter, IHideImplementation<StatusBarExportProgressSubmitter>
  {
    [NotNull]
    private readonly RiderBackgroundTaskHost myRiderBackgroundTaskHost;
    public BackgroundTaskExportProgressSubmitter([NotNull] RiderBackgroundTaskHost riderBackgroundTaskHost)
    {
      myRiderBackgroundTaskHost = riderBackgroundTaskHost;
    }

    public void AddProgress(Lifetime lifetime, IProgressIndicatorModel progress)
    {
      myRiderBackgroundTaskHost.AddNewTask(lifetime, RiderBackgroundTaskBuilder.FromProgressIndicator(progress));
    }

    public bool CanAddProgress() => true;
  }
}
