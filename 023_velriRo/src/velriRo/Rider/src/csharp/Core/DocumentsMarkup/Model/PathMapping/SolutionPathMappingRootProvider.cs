/*
 * Publishes the open solution's directory as the path mapping root while snapshot file mapping is
 * enabled in application-wide settings. RootPath is reset to null when the setting is turned off
 * or the solution's lifetime ends. Through IHideImplementation, this provider takes the place of
 * DefaultPathMappingRootProvider.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.velriRo.Interactive.Core.DocumentsMarkup.Model.Interface;
using JetBrains.velriRo.Interactive.Core.Settings.Model.Interface;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.PathMapping
{
  [ShellComponent]
  internal class SolutionPathMappingRootProvider : IPathMappingRootProvider, IHideImplementation<DefaultPathMappingRootProvider>
  {
    public SolutionPathMappingRootProvider(Lifetime lifetime, [NotNull] ILogger logger,
      [NotNull] ISolutionStateTracker solutionStateTracker,
      [NotNull] ISettingsStore settingsStore)
    {
      // Required dependencies are checked up front, and a null one throws ArgumentNullException.
      if (logger == null)
        throw new ArgumentNullException(nameof(logger));
      if (solutionStateTracker == null)
        throw new ArgumentNullException(nameof(solutionStateTracker));
      if (settingsStore == null)
        throw new ArgumentNullException(nameof(settingsStore));

      // RootPath stays null until a solution is opened with mapping enabled.
      RootPath = new Property<FileSystemPath>(lifetime, nameof(SolutionPathMappingRootProvider) + "." + nameof(RootPath));

      // The setting value is live, so later changes to EnableSnapshotFilesMapping are followed.
      var mappingEnabled = settingsStore
        .BindToContextLive(lifetime, ContextRange.ApplicationWide)
        .GetValueProperty(lifetime, (GeneralSettingsKey k) => k.EnableSnapshotFilesMapping);

      solutionStateTracker.AfterSolutionOpened.Advise(lifetime, solution =>
      {
        var solutionLifetime = solution.GetLifetime();
        // WhenTrue opens a mapping lifetime nested in the solution lifetime each time the setting
        // becomes true.
        mappingEnabled.WhenTrue(solutionLifetime, mappingLifetime =>
        {
          // The reset is registered before the value is set, so closing the solution or disabling
          // the setting clears RootPath.
          mappingLifetime.OnTermination(() => RootPath.Value = null);
          RootPath.Value = solution.SolutionDirectory;
        });
      });
    }

    public IProperty<FileSystemPath> RootPath { get; }
  }
}
