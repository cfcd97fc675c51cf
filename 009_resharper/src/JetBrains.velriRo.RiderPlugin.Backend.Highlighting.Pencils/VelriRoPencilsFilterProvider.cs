/*
 * Solution component that creates the gutter-marker and background pencil filters each time the
 * pencils feature asks for filters. Both filters share one visibility property, which is true
 * while the tracker has a non-null ActiveWorkspace. Both filters bind to the settings store
 * injected into this component.
 */
namespace JetBrains.velriRo.RiderPlugin.Backend.Highlighting.Pencils
{
  using ReSharper.Feature.Services.Pencils.Filters;
  using Lifetimes;
  using ProjectModel;
  using Application.Settings;
  using System.Collections.Generic;
  using DataFlow;
  using Ide.Core.Highlighting.Model.Interface;
  using Ide.Core.Workspaces.Model.Interface;

  [SolutionComponent]
  internal class VelriRoPencilsFilterProvider : IPencilsFiltersProvider
  {
    private readonly IActiveWorkspaceTracker myActiveWorkspaceTracker;
    private readonly ISettingsStore mySettingsStore;

    public VelriRoPencilsFilterProvider(IActiveWorkspaceTracker activeWorkspaceTracker, ISettingsStore settingsStore)
    {
      myActiveWorkspaceTracker = activeWorkspaceTracker;
      mySettingsStore = settingsStore;
    }

    public IEnumerable<IPencilsFilter> GetFilters(Lifetime lifetime, ISolution solution, ISettingsStore store)
    {
      // The binding lives for the request's lifetime and tracks ActiveWorkspace, so the filters
      // show or hide as a workspace becomes active or inactive.
      var isVelriRoActive = PropertyBinding.CreateIsNotNull(myActiveWorkspaceTracker.ActiveWorkspace, lifetime);
      var lineMarkersFilter = new VelriRoLineMarkersPencilsFilter(lifetime, isVelriRoActive, mySettingsStore);
      var backgroundsFilter = new VelriRoBackgroundsPencilsFilter(lifetime, isVelriRoActive, mySettingsStore);
      // The filters are returned in this order: gutter markers first, then backgrounds.
      return new IPencilsFilter[] {lineMarkersFilter, backgroundsFilter};
    }
  }
}
