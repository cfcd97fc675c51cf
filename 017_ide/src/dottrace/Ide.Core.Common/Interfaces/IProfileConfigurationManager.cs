/*
 * Contract for producing profile configurations from a source in three ways: prepare one with a
 * given arguments mode and title, edit one starting from an IDE configuration, or build one from a
 * cloned configuration plus an IDE configuration.
 */
using JetBrains.Profiler;
using JetBrains.Profiler.Configuration;

namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
    public interface IProfileConfigurationManager
    {
        ProfileConfiguration PrepareProfileConfiguration(ConfigurationSource tests, ShowArgumentsMode showArgumentsMode,
            string windowTitle);

        ProfileConfiguration EditProfileConfiguration(ConfigurationSource tests,
            IdeProfilingConfiguration ideConfiguration, string windowTitle);

        ProfileConfiguration BuildProfileConfiguration(ConfigurationSource tests, ProfileConfiguration clone,
            IdeProfilingConfiguration configuration);
    }
}
