/*
 * Overrides the default initial thread visibility so that showing native threads follows the
 * application-wide ShowNativeThreads Rider option. The value is a live provider bound to the
 * component's lifetime, so it tracks later changes to the setting.
 */
using JetBrains.Application.Settings;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DotTrace.DataStructures.Snapshot;
using JetBrains.DotTrace.Features.SnapshotComponents.Local.Common.Filters;
using JetBrains.DotTrace.Ide.Rider.Settings;
using JetBrains.Lifetimes;

namespace JetBrains.DotTrace.Ide.Rider.SnapshotComponents.Local.Timeline
{
  [SnapshotComponent]
  public class RiderInitialThreadVisibility : DefaultInitialThreadsVisibility
  {
    public override IDataProvider<bool> ShowNativeThreads { get; }

    public RiderInitialThreadVisibility(Lifetime lifetime, ISettingsStore settingsStore)
    {
      var currentSettings = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      ShowNativeThreads = currentSettings.GetValueProvider<RiderIntegrationViewOptions, bool>(lifetime, s => s.ShowNativeThreads);
    }
  }
}
