/*
 * Presents the state of the coverage tree's filters: whether nodes are hidden by the filtering
 * settings or by hand, and a way to reset the manual exclusions. The constructor merges the
 * excluded-nodes properties of the manual and documents configurators into one
 * `ExcludedNodesChanged` signal; the auto-properties configurator is not part of it. It also
 * copies the enabled file masks from the application-wide settings into the documents
 * configurator, once at construction and again whenever that list changes. Configurator calls
 * return tasks that are not awaited, and their faults are only logged.
 */
using System.Linq;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.velriRo.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.velriRo.Interactive.Core.Filtering.Presenters.Interface;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.velriRo.Shared.Tasks;
using JetBrains.velriRo.Workspace.Contract.Filtering;
using JetBrains.Util;
using JetBrains.Lifetimes;

namespace JetBrains.velriRo.Interactive.Core.Filtering.Presenters
{
  [SnapshotPresentationComponent]
  public class FilterableCoverageTreeFeaturePresenter : IManualFilterFeaturePresenter
  {
    private readonly IAutoPropertiesFilterConfigurator myAutoPropertiesFilterConfigurator;
    private readonly IDocumentsFilterConfigurator myDocumentsFilterConfigurator;
    private readonly IManualNodesFilterConfigurator myManualNodesFilterConfigurator;
    private readonly ILogger myLogger;

    public FilterableCoverageTreeFeaturePresenter(Lifetime lifetime,
      IAutoPropertiesFilterConfigurator autoPropertiesFilterConfigurator,
      IDocumentsFilterConfigurator documentsFilterConfigurator,
      IManualNodesFilterConfigurator manualNodesFilterConfigurator,
      ISettingsStore settingsStore,
      ILogger logger)
    {
      myAutoPropertiesFilterConfigurator = autoPropertiesFilterConfigurator;
      myDocumentsFilterConfigurator = documentsFilterConfigurator;
      myManualNodesFilterConfigurator = manualNodesFilterConfigurator;
      myLogger = logger;
      var excludedNodesChanged = new SimpleSignal(lifetime, "FilterableCoverageTreeFeaturePresenter.ExcludedNodesChanged");
      ExcludedNodesChanged = excludedNodesChanged;
      // Any change of either property fires the shared signal with no payload, so subscribers must
      // re-read `HasManuallyExcludedNodes` and `HasNodesExcludedByFilteringSettings` to see what
      // changed.
      foreach (var hasExcludedNodes in new[] { manualNodesFilterConfigurator.HasCurrentlyExcludedNodes, documentsFilterConfigurator.HasCurrentlyExcludedNodes })
        hasExcludedNodes.Advise(lifetime, _ => excludedNodesChanged.Fire(JetBrains.Core.Unit.Instance));

      var contextBoundSettingsStore = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      // The first push runs before the change subscription, so the documents filter holds the
      // configured masks from the start and not only after the list is first edited.
      UpdateDocumentsFilter(contextBoundSettingsStore);
      contextBoundSettingsStore.AdviseChange(lifetime, contextBoundSettingsStore.Schema.GetIndexedEntry(FilteringSettings.FileMasksExpression),
        () => UpdateDocumentsFilter(contextBoundSettingsStore));
    }

    /// <summary>
    /// A configurator whose property has no value yet counts as false, so this is true only when
    /// one of the two reports true.
    /// </summary>
    public bool HasNodesExcludedByFilteringSettings =>
      myDocumentsFilterConfigurator.HasCurrentlyExcludedNodes.Maybe.ValueOrDefault ||
      myAutoPropertiesFilterConfigurator.HasCurrentlyExcludedNodes.Maybe.ValueOrDefault;

    public bool HasManuallyExcludedNodes => myManualNodesFilterConfigurator.HasCurrentlyExcludedNodes.Maybe
                                                                            .ValueOrDefault;

    public ISimpleSignal ExcludedNodesChanged { get; }

    /// <summary>
    /// The reset is not awaited; a faulted task is only logged, so callers cannot tell whether it
    /// succeeded.
    /// </summary>
    public void ResetManuallyExcludedNodes() =>
      myManualNodesFilterConfigurator.ResetExcludedNodes().LogOnFaulted(myLogger);

    private void UpdateDocumentsFilter(IContextBoundSettingsStore contextBoundSettingsStore)
    {
      var fileMasksToExcludeIndexedEntry =
        contextBoundSettingsStore.Schema.GetIndexedEntry(FilteringSettings.FileMasksExpression);

      // Only masks whose flag is true are sent. The full array replaces the earlier set, so
      // disabling a mask drops it from the filter on the next update.
      var filesToExcludeMasks = contextBoundSettingsStore
                               .EnumIndexedValues(fileMasksToExcludeIndexedEntry)
                               .Where(p => (bool) p.Value)
                               .Select(p => (string) p.Key)
                               .ToArray();

      myDocumentsFilterConfigurator.SetFilteredDocumentMasks(filesToExcludeMasks).LogOnFaulted(myLogger);
    }
  }
}
