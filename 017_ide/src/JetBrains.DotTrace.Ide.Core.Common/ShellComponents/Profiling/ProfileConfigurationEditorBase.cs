/*
 * Default editor that shows no editor: it returns a clone of the input and ignores the window
 * title, launch availability and argument mode, and a null input throws.
 */
namespace JetBrains.DotTrace.Ide.Core.Common.ShellComponents.Profiling
{
  using JetBrains.Application;
  using JetBrains.Common.Util.DataPipes;
  using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
  using JetBrains.Profiler.Configuration;

  [ShellComponent]
  public class ProfileConfigurationEditorBase : IProfileConfigurationEditor
  {
    public virtual ProfileConfiguration EditConfiguration(
      ProfileConfiguration inputConfiguration,
      string windowTitle,
      IDataProvider<bool> canLaunch,
      ShowArgumentsMode showArgumentsMode)
    {
      return inputConfiguration.Clone();
    }
  }
}
