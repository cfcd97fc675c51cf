/*
 * Scope tied to one build configuration. Its builder serves a singleton logger and the
 * configuration info. Session start, detach and monitoring stop calls are forwarded to an
 * ISessionsController, which is resolved from that builder on each call. The scope's lifetime is
 * labelled with the configuration name.
 */
using System.Threading.Tasks;
using Armature;
using Armature.Core;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Assembler
{
  public sealed class BuildConfigurationCachedScope : StandardScope, IBuildConfigurationCachedScope
  {
    public BuildConfigurationCachedScope(Lifetime lifetime, [NotNull] Builder parentBuilder,
      BuildConfigurationInfo buildConfigurationInfo)
      : base(lifetime, parentBuilder)
    {
      // For example, a configuration named Debug gives the lifetime Id "BCS Debug".
      lifetime.Id = $"BCS {buildConfigurationInfo.Name}";

      // The logger is created on first resolution, named after the scope's runtime type, and
      // reused after that.
      Builder.Treat<ILogger>().AsCreatedWith(() =>
      {
        return Logger.GetLogger(this.GetType());
      }).AsSingleton();

      Builder.Treat<BuildConfigurationInfo>().AsInstance(buildConfigurationInfo);
    }

    public Task<StartedSessionInfo?> TryStartSuspendedRunSessionAsync(
      ProcessInfo processInfo,
      bool attachChildren,
      bool createDetacher)
    {
      return SessionsController.TryStartSuspendedRunSessionAsync(processInfo, attachChildren, createDetacher);
    }

    public Task<SessionId> StartSessionAsync(
      ProcessInfo processInfo,
      bool withRundown,
      bool attachChildren,
      bool onlyChildren,
      [CanBeNull] DpaProcessFilter rootProcessFilter = null)
    {
      return SessionsController.StartSessionAsync(processInfo, withRundown, attachChildren, onlyChildren,
        rootProcessFilter);
    }

    public Task DetachSessionAsync(SessionId sessionId)
    {
      return SessionsController.DetachSessionAsync(sessionId);
    }

    public Task StopMonitoringAsync()
    {
      return SessionsController.StopMonitoringAsync();
    }

    /// <summary>
    /// Resolves the instance registered in the constructor.
    /// </summary>
    public BuildConfigurationInfo Info => Builder.Build<BuildConfigurationInfo>();

    /// <summary>
    /// Resolved through the builder on every access rather than kept in a field.
    /// </summary>
    private ISessionsController SessionsController => Builder.Build<ISessionsController>();
  }
}
