/*
 * Gates the workspace host process log level on an application-wide setting: while EnableLogging
 * is off LogLevel is null, otherwise the base class value is used. The settings class declares
 * that flag, default false, under the key name ExternalStorage.
 */
using System.Linq.Expressions;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.velriRo.Ide.Core.Workspaces.Model.External;
using JetBrains.velriRo.RiderPlugin.Backend.Options;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.DataFlow;
using JetBrains.Diagnostics;
using JetBrains.ProjectModel;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.velriRo.RiderPlugin.Backend.Workspaces
{
  [ShellComponent]
  internal class RiderWorkspaceHostProcessParameters : IdeWorkspaceHostProcessParameters
  {
    private readonly IProperty<bool> myLoggingEnabled;

    public RiderWorkspaceHostProcessParameters(Lifetime lifetime,
      ILoggerProvider loggerProvider,
      ISettingsStore settingsStore)
      : base(lifetime, loggerProvider, settingsStore)
    {
      myLoggingEnabled = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide)
        .GetValueProperty(lifetime,
                          (RiderWorkspaceHostProcessSettings key) => key.EnableLogging);
    }

    /// <summary>
    /// For example, with the setting off this returns null whatever the base holds; turning it on
    /// takes effect at the next read, since the property is bound live.
    /// </summary>
    public override LoggingLevel? LogLevel => myLoggingEnabled.Value ? base.LogLevel : null;
  }

  [SettingsKey(typeof (RiderVelriRoSettings), "External storage settings",
    KeyNameOverride = "ExternalStorage")]
  internal class RiderWorkspaceHostProcessSettings
  {
    [SettingsEntry(false,
         "Enable logging")]
    public readonly bool EnableLogging;
  }
}
