/*
 * Declares the settings entries for the Rider integration's views, each a boolean flag whose first
 * attribute argument is its default: top methods are shown, while native threads and the snapshot
 * storage tab are hidden.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Application.UI.Options.Settings;

namespace JetBrains.DotTrace.Ide.Rider.Settings
{
  [SettingsKey(typeof(Missing), "dotTrace Rider integration settings")]
  public class RiderIntegrationViewOptions
  {
    [SettingsEntry(true, "Show top methods")]
    [UsedImplicitly]
    public bool ShowTopMethods;

    [SettingsEntry(false, "Show native threads")]
    [UsedImplicitly]
    public bool ShowNativeThreads;

    [SettingsEntry(false, "Show snapshot storage tab")]
    [UsedImplicitly]
    public bool ShowDiskManagementTab;
  }
}
