/*
 * Builds the default UI components from the shared launcher and host UI instances that have no
 * user interface. Subclasses can override Build to supply others.
 */
using JetBrains.Application;
using JetBrains.Lifetimes;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.Launcher;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions
{
  [ShellComponent]
  public class UIComponentsBuilderBase : IUIComponentsBuilder
  {
    public virtual UIComponents Build()
    {
      return new UIComponents(NoUiLauncher.Instance, NoHostUI.Instance);
    }
  }
}
