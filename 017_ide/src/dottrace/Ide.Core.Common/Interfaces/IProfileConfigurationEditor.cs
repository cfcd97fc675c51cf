/*
 * Contract for an editor that takes an input configuration, a window title, an observable
 * launch-enabled flag and an arguments mode, and returns the edited configuration.
 */
using JetBrains.Common.Util.DataPipes;
using JetBrains.Profiler.Configuration;

namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
    public interface IProfileConfigurationEditor
    {
        ProfileConfiguration EditConfiguration(
            ProfileConfiguration inputConfiguration,
            string windowTitle,
            IDataProvider<bool> canLaunch,
            ShowArgumentsMode showArgumentsMode);
    }
}
