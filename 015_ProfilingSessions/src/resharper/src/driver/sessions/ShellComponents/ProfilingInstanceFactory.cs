/*
 * Starts a measure profiling instance from a profile configuration. StartProfile builds a fresh
 * set of UI components and takes a progressor from the launcher UI, bound to a short-lived startup
 * lifetime. It passes the progressor, together with the host manager, host UI, threading,
 * results-handler modifier and custom viewers, into a new MeasureProfilingInstance. Whether the
 * run attaches or launches comes from config.IsAttach().
 */
using System;
using JetBrains.Application.Threading;
using JetBrains.Lifetimes;
using JetBrains.ProfilingInstance;
using JetBrains.Application;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.Annotations;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions
{
  [ShellComponent]
  public class ProfilingInstanceFactory
  {
    private readonly ILogger myLogger = Logger.GetLogger<ProfilingInstanceFactory>();
    private readonly IThreading myThreading;
    private readonly IHostManager myHostManager;
    [NotNull] private readonly IUIComponentsBuilder myUIComponentsBuilder;
    [NotNull] private readonly IResultsHandlersModifier myModifier;

    public ProfilingInstanceFactory
    (
      IThreading threading,
      IHostManager hostManager,
      [NotNull] IUIComponentsBuilder uiComponentsBuilder,
      [NotNull] IResultsHandlersModifier modifier
    )
    {
      myThreading = threading;
      myHostManager = hostManager;
      myUIComponentsBuilder = uiComponentsBuilder;
      myModifier = modifier;
    }

    [NotNull]
    public IMeasureProfilingInstance StartProfile(ProfileConfiguration config,
      ICustomProfilingViewer[] customProfilingViewers)
    {
      // A null config is rejected before any UI components are built.
      if (config == null)
      {
        throw new ArgumentNullException(nameof(config));
      }

      // The instance is assigned inside the lambda and returned afterwards, because Lifetime.Using
      // terminates startupLifetime as soon as the lambda returns; the progressor is therefore tied
      // only to the construction step.
      MeasureProfilingInstance profileInstance = null;
      Lifetime.Using(startupLifetime =>
      {
        myLogger.Info("StartProfile");
        var uiComponents = myUIComponentsBuilder.Build();
        var progressor = uiComponents.LauncherUI.GetProgressor(startupLifetime);

        profileInstance = new MeasureProfilingInstance(config, config.IsAttach(), myHostManager, uiComponents.HostUI,
          myThreading, progressor, null, myModifier, customProfilingViewers);
      });

      return profileInstance;
    }
  }
}
