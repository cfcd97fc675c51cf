/*
 * Declares the enums, event arguments and interfaces that pass between the data collector and the
 * profiler's remote API. A callback object decides through Accept whether to take a profile. It
 * then receives state changes and alerts together with the core profile they concern. A measuring
 * profile is started under a name and stopped with a mode.
 */
using System;

// The profiler's remote-control API, as far as the data collector uses it; RemoteProfileFactory, its client of the
// profiler core, stands in stubs/ProfilerCore.

namespace JetBrains.Profiler.Windows.RemoteApi
{
  public enum RemoteProfileMode
  {
    InstanceProfiling
  }

  public enum CoreRemoteProfileState
  {
    Initialized
  }

  /// <summary>
  /// The members are distinct bits, so one stop can combine them: Coverage | Destroy is 5.
  /// </summary>
  [Flags]
  public enum MeasureStopMode
  {
    Coverage = 1,
    Performance = 2,
    Destroy = 4
  }

  public enum AlertSeverity
  {
    Error,
    Warning
  }

  public class AlertArgs
  {
    public AlertArgs(AlertSeverity severity, string message)
    {
      Severity = severity;
      Message = message;
    }

    public AlertSeverity Severity { get; }
    public string Message { get; }
  }

  public interface IAcceptParameters
  {
  }

  public interface IRemoteProfile
  {
    void Close();
  }

  public interface ICoreRemoteProfile
  {
  }

  public interface IMeasureCoreRemoteProfile : ICoreRemoteProfile
  {
    void Start(string name);
    void Stop(MeasureStopMode mode);
  }

  public interface IRemoteProfileCallbacks
  {
    bool Accept(IAcceptParameters parameters);
    void StateChanged(CoreRemoteProfileState state, ICoreRemoteProfile profile);
    void Alert(AlertArgs args, ICoreRemoteProfile profile);
  }
}
