/*
 * Exposes the FilterSnapshotsBySolution option as a data controller. The constructor binds the
 * application settings to the personal solution storage mount point and creates a controller for
 * that option, which lives for the solution lifetime.
 */
using JetBrains.Application.Settings;
using JetBrains.Application.UI.Components;
using JetBrains.Application.UI.Options.OptionsDialog;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DotTrace.DataStructures.Settings;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Settings.Storages;

namespace JetBrains.DotTrace.Ide.Core.Common.SolutionComponents
{
  [SolutionComponent]
  public class IdeIntegrationSolutionSettingsProvider : IIdeIntegrationSolutionSettingsProvider
  {
    public IdeIntegrationSolutionSettingsProvider(Lifetime lifetime, IUIApplication environment, SolutionSettingsStoragePersonal solutionSettings)
    {
      // Binding only this mount point makes reads and writes go to the personal solution layer.
      var settings = environment.Settings.BindToMountPoints(new[] {solutionSettings.MountPoint});
      FilterSnapshotsBySolution = settings.GetValueController(lifetime, (IdeIntegrationViewOptions s) => s.FilterSnapshotsBySolution);
    }

    public IDataController<bool> FilterSnapshotsBySolution { get; }
  }
}
