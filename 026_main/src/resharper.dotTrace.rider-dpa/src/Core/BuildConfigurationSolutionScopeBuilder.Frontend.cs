/*
 * Registers on the Armature builder the editor-side services of a build configuration's scope,
 * each as a singleton. ICodebaseFilterService is bound to CodebaseFilterService and the others to
 * their own types. It also registers one combined processing state.
 */
using Armature;
using Armature.Core;
using DPA.Plugin.Dal.Storage.Impl;
using DPA.Plugin.Implementation;
using DPA.Plugin.Implementation.Highlightings;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Interfaces.Services;
using JetBrains.Annotations;
using JetBrains.Common.Util.DataPipes;

// ReSharper disable CheckNamespace
namespace DPA.Plugin.Assembler
{
  // The editor's components of a build configuration's scope (issue highlighting, quick fixes, codebase filter).
  public static partial class BuildConfigurationSolutionScopeBuilder
  {
    public static void RegisterFrontendBuildConfigurationCashedScopeComponents([NotNull] this Builder builder)
    {
      builder.Treat<ICodebaseFilterService>().AsCreated<CodebaseFilterService>().AsSingleton();
      builder.Treat<SequencePointAggregator>().AsIs().AsSingleton();
      builder.Treat<HighlightingTooltipProvider>().AsIs().AsSingleton();
      builder.Treat<SuppressActionsGenerator>().AsIs().AsSingleton();
      builder.Treat<ModifiedRangeStorage>().AsIs().AsSingleton();
      builder.Treat<FilterBySequencePoint>().AsIs().AsSingleton();
      // The scope's state is Processing until the ready issues are Ready, and then it follows the
      // codebase filter. Ready with Processing gives Processing, Ready with Ready gives Ready, and
      // Processing with anything gives Processing.
      builder.Treat<IDataProvider<ProcessingState>>().AsCreatedWith<IReadyIssuesProvider, ICodebaseFilterService>(
        (readyIssuesProvider, codebaseFilterService) =>
          readyIssuesProvider.State.Combine(codebaseFilterService.State,
            (readyIssuesState, codebaseState) =>
              readyIssuesState == ProcessingState.Ready ? codebaseState : ProcessingState.Processing)).AsSingleton();
    }
  }
}
