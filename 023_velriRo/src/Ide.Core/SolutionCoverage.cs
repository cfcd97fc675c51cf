using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.Lifetimes;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Util;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface
{
  public enum NotificationType { Operation, Error, Warning }

  /// <summary>What the coverage tool tells the user while it works: operations going on, errors, warnings.</summary>
  public interface INotificationsSink
  {
    IReadonlyListEvents<Pair<NotificationType, string>> Notifications { get; }
    void AddOperationNotification(string operationName, Task operationTask);
    void AddOperationNotification(string operationName, Lifetime operationLifetime);
    IDisposable AddOperationNotification(string operationName);
    void AddErrorNotification(string message);
    void AddErrorNotification(string message, Lifetime lifetime);
    void AddWarningNotification(string message);
    void AddWarningNotification(string message, Lifetime lifetime);
    void ClearErrorsAndWarnings();
  }

  public interface IUnitTestSessionNotificationSinksRegistry
  {
    INotificationsSink GetOrCreateNotificationsSink(IUnitTestSession session);
  }
}

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  /// <summary>The solution's own workspace, where the coverage of all tests covered adds up.</summary>
  public interface ISolutionCoverageWorkspaceController
  {
    Task BindToWorkspaceAsync(IWorkspaceFactory workspaceFactory);
    ISignal<IWorkspace> BoundToWorkspace { get; }
    bool TryExecuteWithWorkspace(Action<IWorkspace> action);
    Task CloseWorkspaceAsync();
  }

  public interface ISolutionCoverageNotificationsSink : INotificationsSink { }

  public interface ISolutionCoverageThreading
  {
    /// <summary>Runs the changes of the cumulative snapshot one at a time.</summary>
    System.Threading.Tasks.TaskScheduler CumulativeSnapshotTasksScheduler { get; }
  }

  public interface ISolutionCoverageEvents
  {
    ISimpleSignal CoverageStarted { get; }
  }

  public interface ISolutionCoverageDataLocationProvider
  {
    /// <summary>Where the solution's cumulative coverage is kept.</summary>
    FileSystemPath GetDirectory();
  }

  /// <summary>The tests of the sessions whose coverage the solution's snapshot lacks (never covered, or since changed).</summary>
  public interface ISolutionCoverageMissingCoverageInfoTracker
  {
    /// <summary>Whether the solution's snapshot is open, so that the coverage of tests is known.</summary>
    IProperty<bool> CoverageInfoExists { get; }
    IReadonlyCollectionEvents<IUnitTestSession> SessionsWithMissingCoverageInfo { get; }
    bool TestCoverageInfoIsMissing(IUnitTestSession session, ReSharper.UnitTestFramework.IUnitTestElement element);
    ISimpleSignal CoverageInfoChanged { get; }
    /// <summary>Completes once the checks started so far are told.</summary>
    Task WhenIdle();
  }

  /// <summary>Covers the tests of a session whose coverage is missing.</summary>
  public interface ICoverTestsWithMissingCoverageInfoRoutine
  {
    void Execute(IUnitTestSession session);
  }

  /// <summary>The tests whose coverage the solution's snapshot keeps: those run alone (a test, not a test with runnable children).</summary>
  public interface ISolutionCoverageAnalyzableElementsProvider
  {
    bool IsAnalyzableElement(ReSharper.UnitTestFramework.IUnitTestElement element);
    IReadOnlyCollection<ReSharper.TaskRunnerFramework.UnitTestPersistentElementId> GetAnalyzableElementIds(IEnumerable<ReSharper.UnitTestFramework.IUnitTestElement> elements);
  }

  /// <summary>Asks for the solution's coverage to be shown: when tests are being covered.</summary>
  public interface ISolutionCoverageBrowserActivator
  {
    ISimpleSignal ActivationRequested { get; }
  }

  public interface ISolutionCoverageSnapshotAssembliesSynchronizer
  {
    /// <summary>Fires when the assemblies of rebuilt projects have been taken into the snapshot.</summary>
    ISignal<AssembliesSynchronizedEventArgs> RebuiltAssembliesSynchronized { get; }
  }
}

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
  /// <summary>The edits of documents since their coverage was measured, so that their statements' ranges follow them.</summary>
  public interface ISolutionCoverageDocumentChangesTracker
  {
    IProperty<bool> IsTracking { get; }
    void StartTracking(Lifetime trackingLifetime);
    ISignal<IDocument> DocumentChanged { get; }
    bool HasChanges(IDocument document, int fromModificationStamp);
    IReadOnlyList<DocumentChangeInfo> GetChanges(IDocument document, int fromModificationStamp);
    bool TryGetDocumentInfoByChecksum(IDocument document, DocumentChecksum checksum, out int? modificationStamp, out DocumentLineInfo[] linesInfo);
    bool TryGetLastSavedState(IDocument document, out int? modificationStamp, out DocumentLineInfo[] linesInfo);
    IEnumerable<Pair<IDocument, int>> GetChangesHistoryLengthBeforeLastSave();
    void ForgetOldChanges(IEnumerable<Pair<IDocument, int>> changesHistoryLengthToForget);
  }
}
