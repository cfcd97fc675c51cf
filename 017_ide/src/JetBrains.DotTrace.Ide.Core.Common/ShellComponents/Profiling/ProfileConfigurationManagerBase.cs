/*
 * Prepares profiling configurations by loading the stored configuration for a source, optionally
 * reshaping it, passing it to the configuration editor and storing a cleaned-up result. Storage
 * and change notification are virtual hooks that do nothing here, and loading returns a fresh
 * default, so derived classes provide persistence. The editor receives the shared can-start
 * provider so it can show whether a launch is allowed. BuildProfileConfiguration takes the same
 * load, build, clean and store path without an editor.
 */
namespace JetBrains.DotTrace.Ide.Core.Common.ShellComponents.Profiling
{
  using System;

  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.Common.Util.DataPipes;
  using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
  using JetBrains.Profiler.Configuration;
  using JetBrains.Profiler.Windows.HostParameters;
  using JetBrains.Profiler.Windows.Info;
  using JetBrains.Util;

  [ShellComponent]
  public class ProfileConfigurationManagerBase : IProfileConfigurationManager
  {
    [NotNull]
    private readonly IProfileConfigurationEditor myProfileConfigurationEditor;
    [NotNull]
    private readonly IDataProvider<bool> myCanStartProvider;
    [NotNull]
    private readonly MetroAppUserModelIdHelper myMetroAppUserModelIdHelper;

    public ProfileConfigurationManagerBase(
      [NotNull] MetroAppUserModelIdHelper metroAppUserModelIdHelper,
      [NotNull] IProfileConfigurationEditor profileConfigurationEditor,
      [NotNull] ICanStartProfiling canStartProfiling)
    {
      this.myMetroAppUserModelIdHelper = metroAppUserModelIdHelper;
      this.myProfileConfigurationEditor = profileConfigurationEditor;
      this.myCanStartProvider = canStartProfiling.CanStartProvider;
    }

    [CanBeNull]
    public ProfileConfiguration PrepareProfileConfiguration(
      ConfigurationSource tests,
      ShowArgumentsMode showArgumentsMode,
      string windowTitle)
    {
      // No modify or cleanup step is passed, so the loaded configuration goes straight to the
      // editor and its result is stored unchanged.
      return this.EditProfileConfigurationCore(tests, windowTitle, showArgumentsMode);
    }

    [CanBeNull]
    public ProfileConfiguration EditProfileConfiguration(ConfigurationSource source, IdeProfilingConfiguration ideConfiguration, string windowTitle)
    {
      // Unit-test configurations get ForUnitTest, which also triggers the app user model id lookup
      // in the core method. All others get Never and skip that lookup.
      return this.EditProfileConfigurationCore(source, windowTitle,
        ideConfiguration.IsUnitTestConfiguration ? ShowArgumentsMode.ForUnitTest : ShowArgumentsMode.Never,
        ideConfiguration.BuildConfiguration, ideConfiguration.CleanupConfiguration);
    }

    private ProfileConfiguration EditProfileConfigurationCore(
      ConfigurationSource source,
      string windowTitle,
      ShowArgumentsMode validateArguments,
      Func<ProfileConfiguration, ProfileConfiguration> modifyConfigurationFunc = null,
      Func<ProfileConfiguration, ProfileConfiguration, ProfileConfiguration> cleanupConfigurationFunc = null)
    {
      var lastConfiguration = this.GetProfileConfiguration(source);

      // A null modifier, or one that returns null, leaves the loaded configuration in place.
      var configurationToEdit = modifyConfigurationFunc?.Invoke(lastConfiguration) ?? lastConfiguration;

      // Any mode except Never lets the helper fill in a Metro app user model id before the editor
      // sees the configuration.
      if (validateArguments != ShowArgumentsMode.Never)
      {
        this.myMetroAppUserModelIdHelper.BeforeConfigurationEdit(configurationToEdit);
      }

      var configuration = this.myProfileConfigurationEditor.EditConfiguration(
        configurationToEdit,
        windowTitle,
        this.myCanStartProvider,
        validateArguments);

      // A null editor result ends the edit: nothing is stored and no update is announced.
      if (configuration == null)
      {
        return null;
      }
      
      // Cleanup compares the edited result with the loaded one. The cleaned version is stored and
      // announced, while the caller still gets the editor's uncleaned result.
      var clearedConfiguration = cleanupConfigurationFunc?.Invoke(configuration, lastConfiguration) ?? configuration;

      this.SetProfileConfiguration(source, clearedConfiguration);

      this.ProfileConfigurationUpdatedByUser(source, clearedConfiguration);

      return configuration;
    }

    /// <summary>
    /// Local host with timeline profiling info, the starting point when nothing is stored.
    /// </summary>
    protected static ProfileConfiguration BuildDefaultConfiguration()
    {
      return new ProfileConfiguration
      {
        HostParameters = new LocalHostParameters(),
        Info = new TimelineInfo()
      };
    }

    protected virtual void SetProfileConfiguration(ConfigurationSource source, ProfileConfiguration clearedConfiguration)
    {

    }

    protected virtual ProfileConfiguration GetProfileConfiguration(ConfigurationSource source)
    {
      return BuildDefaultConfiguration();
    }

    protected virtual void ProfileConfigurationUpdatedByUser(ConfigurationSource source, ProfileConfiguration clearedConfiguration)
    {
    }

    public ProfileConfiguration BuildProfileConfiguration(ConfigurationSource source, [CanBeNull] ProfileConfiguration currentConfig, IdeProfilingConfiguration existingConfig)
    {
      var newConfig = this.GetProfileConfiguration(source);
      if (currentConfig == null)
      {
        currentConfig = newConfig.Clone();
      }

      currentConfig = existingConfig.BuildConfiguration(currentConfig);

      // After building, unit-test configurations have their app user model id cleared, the
      // counterpart of the lookup done before an edit.
      if (existingConfig.IsUnitTestConfiguration)
      {
        this.myMetroAppUserModelIdHelper.AfterConfigurationEdit(currentConfig);
      }

      // As in the edit path, the cleaned version is stored while the built configuration is
      // returned.
      var updatedConfig = existingConfig.CleanupConfiguration(currentConfig, newConfig);
      this.SetProfileConfiguration(source, updatedConfig);

      return currentConfig;
    }
  }
}
