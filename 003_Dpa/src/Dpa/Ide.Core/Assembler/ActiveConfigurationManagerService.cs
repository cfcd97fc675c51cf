/*
 * Keeps one build-configuration presentation scope for the solution's active configuration and
 * platform.
 */
using Armature.Core;
using DPA.Plugin.Assembler;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.DataFlow;
using JetBrains.DPA.Ide.Core.IdeEvents;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel.SolutionStructure.SolutionConfigurations;
using JetBrains.Rider.Model;
using JetBrains.Util;

namespace JetBrains.DPA.Ide.Core.Assembler
{
  [UsedImplicitly]
  public class ActiveConfigurationManagerService
  {
    public ActiveConfigurationManagerService(
      Lifetime lifetime,
      IActiveConfigurationManager configurationManager,
      IBuildConfigurationPresentationScopeFactory presentationScopeFactory)
    {
      // View runs the handler for the current value and again on each change, ending the lifetime
      // of the previous call. Switching the configuration therefore tears down the prior
      // presentation scope.
      configurationManager.ActiveConfigurationAndPlatform.View(lifetime, (bindToUiLifetime, configuration) =>
      {
        // The configuration's Uid becomes the scope's identity, and its generated name becomes the
        // display name.
        var configurationId = configuration.Uid;
        var scope = new BuildConfigurationInfo
        {
          Identity = new BuildConfigurationId(configurationId),
          Name = configuration.CreateName()
        };

        presentationScopeFactory.CreateBuildConfigurationPresentationScope(bindToUiLifetime, scope);
      });
    }
  }
}
