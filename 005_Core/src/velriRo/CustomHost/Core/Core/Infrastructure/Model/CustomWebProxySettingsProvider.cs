/*
 * Reads the application-wide web proxy settings on each call and converts them into the workspace
 * contract's proxy settings. When no custom proxy is configured it returns the default value;
 * otherwise host, port, user name and password are copied across. The store is bound transiently
 * on each call, so every call sees the current settings.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Communication;
using JetBrains.Application.Settings;
using JetBrains.velriRo.Interactive.Core.Infrastructure.Model.Interface;
using JetBrains.velriRo.Workspace.Contract.Infrastructure;

namespace JetBrains.velriRo.Interactive.Core.Infrastructure.Model
{
  [ShellComponent]
  internal class CustomWebProxySettingsProvider : ICustomWebProxySettingsProvider
  {
    private readonly ISettingsStore mySettingsStore;
    private readonly ISettingsOptimization mySettingsOptimization;

    public CustomWebProxySettingsProvider([NotNull] ISettingsStore settingsStore,
      [NotNull] ISettingsOptimization settingsOptimization)
    {
      // Both dependencies are required, so a null argument fails at construction instead of on
      // first use.
      mySettingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
      mySettingsOptimization = settingsOptimization ?? throw new ArgumentNullException(nameof(settingsOptimization));
    }


    public CustomWebProxySettings GetSettings()
    {
      var contextBoundSettingsStore =
        mySettingsStore.BindToContextTransient(ContextRange.ApplicationWide);
      var webProxySettings =
        contextBoundSettingsStore.GetKey<WebProxySettings>(mySettingsOptimization);
      if (!webProxySettings.IsCustomProxy)
        return CustomWebProxySettings.Default;
      return new CustomWebProxySettings(
        webProxySettings.Hostname,
        webProxySettings.Port,
        webProxySettings.Username,
        webProxySettings.Password);
    }
  }
}
