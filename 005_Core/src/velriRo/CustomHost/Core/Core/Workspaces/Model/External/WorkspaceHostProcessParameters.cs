/*
 * Supplies workspace host process parameters, taking every default from the base class except the
 * debug mode flag. That flag is read from the general settings on each access through a live
 * application-wide binding, so a changed setting is seen on the next read.
 */
using JetBrains.Application;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Settings;
using JetBrains.velriRo.ClientCore.Workspaces;
using JetBrains.velriRo.ClientCore.Workspaces.Model.External;
using JetBrains.velriRo.Interactive.Core.Settings.Model.Interface;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.Lifetimes;

namespace JetBrains.velriRo.Interactive.Core.Workspaces.Model.External
{
  [ShellComponent]
  public class WorkspaceHostProcessParameters : DefaultWorkspaceHostProcessParameters
  {
    private readonly IContextBoundSettingsStoreLive myContextBoundSettingsStore;

    public WorkspaceHostProcessParameters(Lifetime lifetime, ILoggerProvider loggerProvider, ISettingsStore settingsStore)
      : base(loggerProvider)
    {
      // The live binding is held for this component's lifetime.
      myContextBoundSettingsStore =
        settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
    }

    public override bool DebugModeEnabled =>
      myContextBoundSettingsStore.GetValue<GeneralSettingsKey, bool>(key => key.EnableWorkspaceHostDebugInternal);
  }
}
