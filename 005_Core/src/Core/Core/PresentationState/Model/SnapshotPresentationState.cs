/*
 * Exposes snapshot presentation choices as live properties backed by per-snapshot settings. The
 * flattening flag is kept in two-way sync with its settings entry. The excluded frameworks list is
 * read once at construction and parsed into framework ids, and the whole list is written back
 * whenever the property changes.
 */
using System.Linq;
using JetBrains.DataFlow;
using JetBrains.velriRo.Interactive.Core.PresentationState.Model.Interface;
using JetBrains.velriRo.Interactive.Core.Settings.Model.Interface;
using JetBrains.velriRo.Workspace;
using JetBrains.Lifetimes;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.velriRo.Interactive.Core.PresentationState.Model
{
  [SnapshotClientModelComponent]
  internal class SnapshotPresentationState : ISnapshotPresentationState
  {
    public SnapshotPresentationState(Lifetime lifetime, ISnapshotSettingsProvider snapshotSettingsProvider)
    {
      FlattenNamespaces = new Property<bool>(lifetime, "SnapshotPresentationState.FlattenNamespaces");
      var valueProperty =
        snapshotSettingsProvider.GetValueProperty<SnapshotPresentationSettings, bool>(lifetime,
          s => s.FlattenNamespaces);
      // With a two-way binding, a change to the property is persisted and a settings change shows
      // up in the property, for as long as lifetime lives.
      PropertyBinding.CreateBidirectional(lifetime, valueProperty, FlattenNamespaces);
      var array = snapshotSettingsProvider.GetValues<SnapshotPresentationSettings, int, string>(
        s => s.ExcludedTargetFrameworks).Select(c => TargetFrameworkId.Create(c)).ToArray();
      ExcludedTargetFrameworks = new Property<TargetFrameworkId[]>(lifetime,
        "SnapshotPresentationState.ExcludedTargetFrameworks", array);
      // Each new array is stored as the frameworks' UniqueString values; SetValues clears the
      // indexed entry and rewrites it from index 0.
      ExcludedTargetFrameworks.Change.Advise_HasNew(lifetime, args =>
      {
        var targetFrameworkIdArray = args.New;
        var source = targetFrameworkIdArray != null
          ? targetFrameworkIdArray.Select(c => c.UniqueString)
          : null;
        snapshotSettingsProvider.SetValues<SnapshotPresentationSettings, string>(s => s.ExcludedTargetFrameworks,
          source);
      });
    }

    public IProperty<bool> FlattenNamespaces { get; }

    public IProperty<TargetFrameworkId[]> ExcludedTargetFrameworks { get; }
  }
}
