using System.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Profile;
using JetBrains.Util;
using JetBrains.velriRo.Interactive.Core.Filtering.Model.Interface;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.UnityPlugin
{
  /// <summary>Unity under coverage: the Unity coverage service that starts it, and Rider's connection to the service.</summary>
  public interface IRiderUnityCoverageController
  {
    void StartUnityCoverageService(string unityPath, string args);
    /// <summary>Connects to the service that started the Unity editor of the process id, unless connected; false when none did.</summary>
    Task<bool> EnsureUnityCoverageServiceIsConnected(Lifetime lifetime, int unityEditorProcessId);
    ISimpleSignal UnityCoverageServiceDisconnected { get; }
    /// <summary>Tells the handler what the service sends, while the lifetime lasts.</summary>
    void AdviseOnCoverageResults(Lifetime lifetime, IRiderUnityCoverageResultsHandler coverageResultsHandler);
  }

  public interface IRiderUnityCoverageResultsHandler
  {
    void OnSnapshotDone(FileSystemPath snapshotIndexFile);
    void OnLogDone(FileSystemPath logFile);
    void OnAlert(string message, AlertSeverity severity);
  }

  /// <summary>The filters of covering Unity: the solution's code, not Unity's own.</summary>
  public interface IRiderUnityFiltersProvider : IFiltersProvider
  {
  }
}
