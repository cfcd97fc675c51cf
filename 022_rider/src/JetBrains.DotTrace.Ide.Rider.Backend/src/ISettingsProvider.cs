/*
 * Groups three boolean data controllers that switch the flame graph, top methods and disk
 * management tab views.
 */
using JetBrains.Common.Util.DataPipes;

namespace JetBrains.DotTrace.Ide.Rider.Settings
{
  public interface IRiderViewSettingsProvider
  {
    IDataController<bool> ShowFlameGraph { get; }
    IDataController<bool> ShowTopMethods { get; }
    IDataController<bool> ShowDiskManagementTab { get; }
  }
}
