/*
 * Supplies the user's settings for the open solution by binding the shared settings store to that
 * solution, and exposes the binding to the base class through ContextBoundSettingsStore.
 */
using JetBrains.Application.Settings;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.velriRo.Interactive.Core.Settings.Model;
using JetBrains.velriRo.Interactive.Core.Settings.Model.Interface;

namespace JetBrains.velriRo.Ide.Core.Settings.Model.Interface
{
  /// <summary>The settings of the user for the solution.</summary>
  public interface IPersonalSolutionSettingsProvider : ISettingsProvider
  {
  }

  [SolutionComponent]
  internal class PersonalSolutionSettingsProvider : SettingsProviderBase, IPersonalSolutionSettingsProvider
  {
    public PersonalSolutionSettingsProvider(Lifetime lifetime, ISolution solution, ISettingsStore settingsStore)
    {
      // The live binding follows later changes to the store. ContextRange.Smart over the
      // solution's data context picks the layers, and the binding ends with the component's
      // lifetime.
      ContextBoundSettingsStore = settingsStore.BindToContextLive(lifetime, ContextRange.Smart(solution.ToDataContext()));
    }

    protected override IContextBoundSettingsStoreLive ContextBoundSettingsStore { get; }
  }
}
