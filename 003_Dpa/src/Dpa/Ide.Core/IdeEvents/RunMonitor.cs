/*
 * Serves the frontend's requests to prepare a run, attach to a process and detach a session.
 * Prepare and attach answer asynchronously with result records. Both refuse an attach while
 * profiling under debug is disabled in the application-wide settings. Each request resolves the
 * cached build-configuration scope for the configuration it names, and session-start failures come
 * back as result codes rather than exceptions.
 */
using System;
using System.Threading.Tasks;
using DPA.Plugin.Assembler;
using DPA.Plugin.Implementation;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using DPA.Plugin.Settings;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Rd.Tasks;
using JetBrains.Rider.Model;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.DPA.Ide.Core.IdeEvents
{
  public class RunMonitor
  {
    private static readonly ILogger ourLog = Logger.GetLogger<RunMonitor>();
    
    public RunMonitor(Lifetime lifetime, DpaModel dpaModel, IDpaScope dpaScope, ISettingsStore settingsStore)
    {
      // The settings are bound live for the constructor's lifetime, so isEnabledInDebug follows
      // the user's changes without being re-read.
      IContextBoundSettingsStoreLive settings = settingsStore.BindToContextLive(
        lifetime, ContextRange.ApplicationWide);
        
      IProperty<bool> isEnabledInDebug = settings.GetValueProperty(lifetime, DpaSettings.IsEnabledInDebugExpr);
      
      dpaModel.PrepareForRun.Set((lf, args) =>
      {
        (RdConfigurationAndPlatform configuration, bool attach, string exePath) = args;
        
        // Answers at once with zero ids and an empty detach event name, without touching any
        // scope.
        if (attach && !isEnabledInDebug.Value)
          return RdTask<PrepareForRunResult>.Successful(new PrepareForRunResult(PreparationResult.DebuggingDisabled, 0, 0, 0, string.Empty));

        var scope = dpaScope.GetBuildConfigurationCachedScope(BuildConfigurationInfo(configuration));
        // A detacher is requested only for plain runs, not when attaching.
        return BuildPrepareForRunTask(scope, exePath, !attach).ToRdTask();
      });
      
      dpaModel.Attach.Set((t, args) =>
      {
        (RdConfigurationAndPlatform configuration, bool attach, bool debug, string exePath, int pid) = args;
        
        if (attach && !isEnabledInDebug.Value)
          return RdTask<AttachResult>.Successful(new AttachResult(PreparationResult.DebuggingDisabled, 0));

        var scope = dpaScope.GetBuildConfigurationCachedScope(BuildConfigurationInfo(configuration));
        // The debug flag is passed as childrenOnly, which becomes onlyChildren when the session
        // starts.
        var task = BuildAttachTask(scope, exePath, pid, debug);
        
        return task.ToRdTask();
      });
      
      dpaModel.DetachSession.Advise(lifetime, args =>
      {
        var scope = dpaScope.GetBuildConfigurationCachedScope(BuildConfigurationInfo(args.BuildConfigurationId));
        var sessionId = new SessionId(args.SessionId);
        // The frontend's numeric session id is wrapped as a SessionId for the scope.
        scope.DetachSessionAsync(sessionId);
      });
    }

    private static async Task<AttachResult> BuildAttachTask(
      IBuildConfigurationCachedScope buildConfigurationScope,
      string exePath,
      int pid,
      bool childrenOnly)
    {
      SessionId sessionId;
      try
      {
        // Rundown and child attachment are always requested, and no root process filter is passed.
        sessionId = await buildConfigurationScope.StartSessionAsync(new ProcessInfo(exePath, pid),
          withRundown: true, attachChildren: true, onlyChildren: childrenOnly, rootProcessFilter: null);
      }
      catch (SessionStartException e)
      {
        // A start failure is logged at info level as an outside cause and reported through its
        // mapped result code with session id 0.
        ourLog.LogException(LoggingLevel.INFO, e, ExceptionOrigin.OuterWorld);
        return new AttachResult(e.ToPreparationResult(), 0);
      }
      catch (AggregateException e)
      {
        ourLog.LogAggregatedException(e, true);
        // Any other failure, aggregated or not, is logged and reported as InternalError with
        // session id 0.
        return new AttachResult(PreparationResult.InternalError, 0);
      }
      catch (Exception e)
      {
        ourLog.LogException(e);
        return new AttachResult(PreparationResult.InternalError, 0);
      }
      
      // On success, the session id is converted to long and then to int for the result.
      return new AttachResult(PreparationResult.Success, (int)(long)sessionId);
    }
    
    private static async Task<PrepareForRunResult> BuildPrepareForRunTask(
      IBuildConfigurationCachedScope processingScope, string exePath, bool createDetacher)
    {
      try
      {
        StartedSessionInfo? res = await processingScope.TryStartSuspendedRunSessionAsync(
          new ProcessInfo(exePath), attachChildren: true, createDetacher: createDetacher);
        
        // A null from the Try call is reported as DpaLoadFailed with zero values.
        if (res == null) return new PrepareForRunResult(PreparationResult.DpaLoadFailed, 0, 0, 0, string.Empty);
        
        InterProcessHandle host = res.Value.Handle;
        // Success carries the session id, the inter-process handle's raw value and owner process
        // id, and the detach event name.
        return new PrepareForRunResult(
          PreparationResult.Success, (int)(long)res.Value.SessionId, (long)host.Handle, host.OwnerPid, res.Value.DetachEventName);
      }
      catch (SessionStartException e)
      {
        // Only SessionStartException is translated here; any other exception faults the returned
        // task.
        return new PrepareForRunResult(e.ToPreparationResult(), 0, 0, 0, string.Empty);
      }
    }
    
    private static BuildConfigurationInfo BuildConfigurationInfo([CanBeNull] RdConfigurationAndPlatform rdConfigurationAndPlatform)
    {
      // The configuration's Uid identifies the build configuration, and CreateName supplies its
      // display name.
      var configurationIdStr = rdConfigurationAndPlatform.CreateSolutionConfigurationAndPlatform().Uid;
      
      return new BuildConfigurationInfo
      {
        Identity = new BuildConfigurationId(configurationIdStr),
        Name = rdConfigurationAndPlatform.CreateName()
      };
    }
  }
}
