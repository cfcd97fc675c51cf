/*
 * Sets UseExternalStorage, inherited from UseExternalStorageSettingComponent, to a sink over a
 * constant-false provider for this component's lifetime, so that value reads false.
 */
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util.Shell.Remoting.ShellComponents;
using JetBrains.Lifetimes;

namespace JetBrains.DotTrace.Ide.Rider.ShellComponents
{
  [ShellComponent]
  public class ForceNotUsingExternalStorage : UseExternalStorageSettingComponent
  {
    public ForceNotUsingExternalStorage(Lifetime lifetime, ISettingsStore settingsStore)
      : base(lifetime, settingsStore)
    {
      UseExternalStorage = DataProviders.False.ToSink(lifetime);
    }
  }
}
