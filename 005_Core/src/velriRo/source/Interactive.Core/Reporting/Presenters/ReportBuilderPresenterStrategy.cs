/*
 * Shared export flow used by every report presenter. PerformBuild hands the work to the threading
 * service. The flow then asks the user for a target file named after the workspace, remembers that
 * file's directory in settings, and runs the presenter's build delegate as a cancelable task with
 * progress. Success and failure come out of the task through two locals. On success the user may
 * open the report with the platform's default opener. Failures are logged and shown in an error
 * dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Progress;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.Interactive.Core.Reporting.Presenters.Interface;
using JetBrains.velriRo.Interactive.Core.Settings.Model.Interface;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.velriRo.Workspace.Contract.Infrastructure;
using JetBrains.velriRo.Workspace.Contract.WorkspaceCore;
using JetBrains.Lifetimes;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.velriRo.Interactive.Core.Reporting.Presenters
{
    [SnapshotPresentationComponent]
    internal class ReportBuilderPresenterStrategy : IReportBuilderPresenterStrategy
    {
        private readonly Lifetime myLifetime;
        [NotNull] private readonly IGlobalSettingsProvider mySettingsProvider;
        [NotNull] private readonly IWorkspacePresentableNameManager myWorkspacePresentableNameManager;
        [NotNull] private readonly IWorkspaceProgressTracker myProgressTracker;
        [NotNull] private readonly IReportDialogsPresenter myReportDialogsPresenter;
        [NotNull] private readonly UITaskExecutor myUITaskExecutor;
        [NotNull] private readonly IThreading myThreading;
        [NotNull] private readonly ILogger myLogger;

        public ReportBuilderPresenterStrategy(Lifetime lifetime,
            [NotNull] IGlobalSettingsProvider settingsProvider,
            [NotNull] IWorkspacePresentableNameManager workspacePresentableNameManager,
            [NotNull] IWorkspaceProgressTracker progressTracker,
            [NotNull] IReportDialogsPresenter reportDialogsPresenter,
            [NotNull] UITaskExecutor uiTaskExecutor,
            [NotNull] IThreading threading,
            [NotNull] ILogger logger)
        {
            myLifetime = lifetime;
            mySettingsProvider = settingsProvider ?? throw new ArgumentNullException(nameof(settingsProvider));
            myWorkspacePresentableNameManager = workspacePresentableNameManager ?? throw new ArgumentNullException(nameof(workspacePresentableNameManager));
            myProgressTracker = progressTracker ?? throw new ArgumentNullException(nameof(progressTracker));
            myReportDialogsPresenter = reportDialogsPresenter ?? throw new ArgumentNullException(nameof(reportDialogsPresenter));
            myUITaskExecutor = uiTaskExecutor ?? throw new ArgumentNullException(nameof(uiTaskExecutor));
            myThreading = threading ?? throw new ArgumentNullException(nameof(threading));
            myLogger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void PerformBuild(IReportBuilderPresenter presenter,
            Func<string, bool, ProgressId, Task> buildAction)
        {
            // The build is not run inline: the threading service runs or queues it under this
            // component's lifetime and labels it with this method's name.
            myThreading.ExecuteOrQueueWhenNotGuarded(myLifetime, nameof(ReportBuilderPresenterStrategy) + "." + nameof(PerformBuild), 
                () => PerformBuildUnguarded(presenter, buildAction));

        }

        private void PerformBuildUnguarded(IReportBuilderPresenter presenter,
            Func<string, bool, ProgressId, Task> buildAction)
        {
            // The workspace's display name, or null if it has none, is used as the suggested file
            // name.
            var name = myWorkspacePresentableNameManager.PresentableName.Maybe.ValueOrDefault;
            var fileName = myReportDialogsPresenter.ShowExportDialog(
                presenter.PresentableFormatName, name, GetInitialExportDirectory(),
                presenter.DefaultExtension);

            // A null file name means the user cancelled the dialog, so nothing is saved or built.
            if (fileName == null)
            {
                return;
            }

            // Path.GetDirectoryName returns null for a root path such as "C:\", and that case is
            // treated as a hard failure.
            var initialDirectory = Path.GetDirectoryName(fileName);
            if (initialDirectory == null)
            {
                throw new ApplicationException("Failed to obtain output directory");
            }

            // The directory is saved before the build runs, so it is remembered even if the build
            // then fails or is cancelled.
            SetInitialExportDirectory(initialDirectory);

            // These two locals are set inside the task lambda and read after ExecuteTask, and they
            // carry the outcome out of the task.
            var reportBuilt = false;
            string errorMessage = null;
            // This lifetime is nested under the component lifetime and ends when the block exits,
            // which includes the early return below, so the progress created from it is released.
            using (var progressLifetime = new TransientLifetime(myLifetime))
            {
                var progress = myProgressTracker.CreateProgress(progressLifetime);

                // The task is cancelable and runs through the free-threaded executor with its own
                // progress indicator.
                myUITaskExecutor.FreeThreaded.ExecuteTask("Export coverage report", TaskCancelable.Yes, 
                    progressIndicator =>
                        {
                            try
                            {
                                // A separate transient lifetime bounds the binding between the
                                // workspace progress and the indicator, and disposing it ends that
                                // binding when the build finishes or throws.
                                using (progressIndicator)
                                using (var lifetime = new TransientLifetime(nameof(PerformBuildUnguarded)))
                                {
                                    progress.Bind(lifetime, progressIndicator);
                                    // includeSensitiveInfo is always true here. The build is
                                    // waited on with no timeout, and its failures reach the catch
                                    // blocks below.
                                    JetDispatcher.RunOrSleep(buildAction(fileName, true, progress.Id),
                                        TimeSpan.MaxValue, default(OnWaitTimeout));
                                    // This is set only if the build completed without throwing, so
                                    // a failed or cancelled build falls into the else branch.
                                    reportBuilt = true;
                                }
                            }
                            catch (AggregateException ae)
                            {
                                // Aggregate exceptions get their own logging path, but the message
                                // shown to the user is produced the same way as for any other
                                // exception.
                                myLogger.LogAggregatedException(ae, true);
                                errorMessage = ErrorsProcessingHelper.GetErrorMessageByException(ae);
                            }
                            catch (Exception e)
                            {
                                myLogger.LogExceptionSilently(e);
                                errorMessage = ErrorsProcessingHelper.GetErrorMessageByException(e);
                            }
                        }
                );

                if (reportBuilt)
                {
                    // Opening the report is optional, and declining it ends the flow with no
                    // further dialogs.
                    if (!myReportDialogsPresenter.ShowYesNoDialog(
                        "Report has been successfully generated. Do you want to open it?"))
                    {
                        return;
                    }

                    try
                    {
                        // On an unsupported platform this throws, and the catch below turns that
                        // into the "Failed to open report" dialog.
                        var command = GetCommandToOpenReport();

                        myLogger.Verbose($"Creating process: {command} {fileName}");
                        // The path is quoted so that a file such as "C:\My Reports\cov.html"
                        // reaches the opener as a single argument.
                        Process.Start(command, "\"" + fileName + "\"");
                    }
                    catch (Exception e)
                    {
                        myLogger.LogExceptionSilently(e);
                        myReportDialogsPresenter.ShowErrorDialog("Failed to open report");
                    }
                }
                else
                {
                    // A failure whose message is null or empty shows no dialog at all.
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        myReportDialogsPresenter.ShowErrorDialog("Failed to create report. " + errorMessage);
                    }
                }
            }
        }

        [CanBeNull]
        private string GetInitialExportDirectory()
        {
            // The value may be null when no export has been done yet, and the dialog receives it
            // as is.
            return mySettingsProvider.GetValue((ReportingFeatureSettings s) => s.InitialDirectory);
        }

        private void SetInitialExportDirectory([NotNull] string initialDirectory)
        {
            mySettingsProvider.SetValue((ReportingFeatureSettings s) => s.InitialDirectory, initialDirectory);
        }

        [NotNull]
        private static string GetCommandToOpenReport()
        {
            // The opener is chosen by runtime platform: xdg-open on Linux, open on macOS and
            // explorer on Windows.
            switch (PlatformUtil.RuntimePlatform)
            {
                case PlatformUtil.Platform.Linux:
                    return "xdg-open";
                case PlatformUtil.Platform.MacOsX:
                    return "open";
                case PlatformUtil.Platform.Windows:
                    return "explorer";
                default:
                    throw new InvalidOperationException("Operation system: " + PlatformUtil.RuntimePlatform + " not supported.");
            }
        }
    }
}
