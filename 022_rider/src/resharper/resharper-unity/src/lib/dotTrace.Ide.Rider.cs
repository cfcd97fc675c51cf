/*
 * Lists local processes that can be attached to and starts an attach profiling session for a
 * chosen process id. Both handlers share one local host that is created on first use, not at
 * construction. The process list is re-read on every request, and each entry's runtime is written
 * as "type/version" text that BuildAttachConfiguration splits back apart before building the
 * attach argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.SubsystemsManagement;
using JetBrains.Common.Timeline.Framework.Interface;
using JetBrains.Core;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Profiler;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Configuration.HostParameters;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.UiExtensions;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.Rd.Tasks;
using JetBrains.Rider.Model;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local.Controller
{
  
  [SolutionComponent]
  public partial class RiderDotTraceProcessesForAttach
  {
    private readonly IProfileConfigurationManager myConfigurationManager;
    private readonly ILogger myLogger = Logger.GetLogger<RiderDotTraceProcessesForAttach>();

    public RiderDotTraceProcessesForAttach(Lifetime lifetime, RiderDotTraceHost host, IHostManager hostManager,
                                           RiderSessionLauncher sessionLauncher, IProfileConfigurationManager configurationManager)
    {
      myConfigurationManager = configurationManager;
      // Lazy, so no host is created until the first list or attach request, and later requests
      // reuse it.
      Lazy<IHost> localHost = new Lazy<IHost>(() =>
      {
        IHostParameters hostParameters = new LocalHostParameters();
        IHost host2 = HostUtil.CreateHost(hostParameters, lifetime, hostManager);
        return host2;
      });
      host.RdHost.UpdateProcessesListRequest.Set(delegate
      {
        // ToList runs the enumeration here, so the reply carries a fixed snapshot of the process
        // list.
        RdTask<List<RdProfilingCore>> task = RdTask<List<RdProfilingCore>>.Successful(GetActiveProcessesList(localHost.Value).ToList());
        return task;
      });
      host.RdHost.AttachRequestCall.Set((_, request) =>
      {
        myLogger.Info("AttachRequest: Value arrived " + request.Pid);
        // Null means the pid is no longer attachable, which the caller receives as a faulted task
        // rather than a cancellation.
        ProfileConfiguration attachConfiguration = BuildAttachConfiguration(localHost.Value, request);
        if (attachConfiguration == null)
          return RdTask<Unit>.Faulted(new ApplicationException("configuration == null"));
        return sessionLauncher.StartNewSession(attachConfiguration, host);
      });
    }

    private ProfileConfiguration BuildAttachConfiguration(IHost localHost, DotTraceAttachRequest request)
    {
      var activeProcessesList = GetActiveProcessesList(localHost);

      // The list is queried again rather than reused, so a process that exited after the user
      // picked it is not found.
      RdProfilingCore process = activeProcessesList.FirstOrDefault(p => p.Pid == request.Pid);
      if (process == null)
        return null;


      // Splits the "type/version" text built in GetActiveProcessesList back into its two parts.
      string[] runtimeTypeVersionPair = process.Version.Split('/');

      RuntimeType type;
      Version version;
      DecodeClrType(runtimeTypeVersionPair, out type, out version);

      var argument = new AttachArgument
      {
        ProcessId = process.Pid,
        RuntimeType = type,
        RuntimeVersion = version,
        DisplayName = process.ProcessName
      };


      var configuration = myConfigurationManager.BuildProfileConfiguration(
        ConfigurationSource.FromFeature, null, IdeProfilingConfiguration.Create(argument));

      return configuration;
    }

    [NotNull]
    private IEnumerable<RdProfilingCore> GetActiveProcessesList([NotNull] IHost host)
    {
      if (host == null)
        throw new ArgumentNullException(nameof(host));
      try
      {
        IEnumerable<ProcessInfo> processesToAttach = host.GetProcessesToAttach();
        // Only the first runtime of each process is reported, joined as type and version with a
        // '/' between them.
        return processesToAttach.SelectNotNull(p =>
          new RdProfilingCore(p.GetPresentableName(), p.CommandLine, p.ProcessId, "",
            p.Runtimes.First().Type + "/" + p.Runtimes.First().Version,
            p.UserInfo?.Name ?? ""));
      }
      catch { }

      // Also returned when the host call fails, since the catch above swallows every exception.
      return EmptyList<RdProfilingCore>.Instance;
    }
  }

  /// <summary>
  /// Declares that this assembly's components need the subsystems management and timeline framework
  /// zones.
  /// </summary>
  [ZoneMarker]
  public class ZoneMarker : IRequire<ISubsystemsManagementZone>, IRequire<ITimelineFrameworkZone>
  {
  }
}
