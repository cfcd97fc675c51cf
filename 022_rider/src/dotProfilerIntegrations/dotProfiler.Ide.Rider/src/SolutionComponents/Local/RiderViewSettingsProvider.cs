/*
 * Holds the view switches for the Rider dotTrace integration and builds toggle buttons bound to
 * them. The flame-graph switch lives only in memory and starts false. The top-methods and
 * disk-management switches are backed by application-wide RiderIntegrationViewOptions settings.
 * The static helpers build a labelled toggle with an icon and bind its checked state two-way to
 * the matching switch, so clicking the toggle or changing the switch updates the other.
 */
using JetBrains.Application.Settings;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DotTrace.DataStructures.resources.DotTraceCore.ThemedIcons;
using JetBrains.DotTrace.DataStructures.resources.ToolWindow.ThemedIcons;
using JetBrains.DotTrace.Ide.Rider.Settings;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model.UIAutomation;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local
{
  [SolutionComponent]
  public class RiderViewSettingsProvider : IRiderViewSettingsProvider
  {    
    public RiderViewSettingsProvider(Lifetime lifetime, ISettingsStore settingsStore)
    {
      // This switch is not stored in settings, so it starts false again with each new provider.
      ShowFlameGraph = DataProviders.Create<bool>(false);
      
      var contextBoundStore = settingsStore.BindToContextTransient(ContextRange.ApplicationWide);
      // This switch reads and writes through a transient application-wide binding.
      ShowTopMethods = contextBoundStore.GetValueController<RiderIntegrationViewOptions, bool>(lifetime, s => s.ShowTopMethods);
      
      // This switch uses a live binding held for the component lifetime, which the tab controller
      // subscribes to in order to build or drop the tab.
      var diskManagementBoundStore = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      ShowDiskManagementTab = diskManagementBoundStore.GetValueController<RiderIntegrationViewOptions, bool>(lifetime, s => s.ShowDiskManagementTab);
    }

    public IDataController<bool> ShowFlameGraph { get; }
    
    public IDataController<bool> ShowTopMethods { get; }
    
    public IDataController<bool> ShowDiskManagementTab { get; }
    
    public static BeToggleButton CreateFlameGraphToggle(Lifetime lifetime, IRiderViewSettingsProvider riderViewSettingsProvider, IIconHost iconHostBase)
    {
      const string textLabel = "Flame graph";
      var buttonText = $@" {textLabel} ".GetBeLabel(ToolWindowThemedIcons.FlameGraph.Id.GetIcon(iconHostBase));
      var flameGraphToggle = buttonText.GetToggleButton(lifetime, textLabel);
      riderViewSettingsProvider.ShowFlameGraph.BindTwoWayRd(lifetime, flameGraphToggle.IsChecked);
      
      return flameGraphToggle;
    }
    
    public static BeToggleButton CreateTopMethodsToggle(Lifetime lifetime, IRiderViewSettingsProvider riderViewSettingsProvider, IIconHost iconHostBase)
    {
      const string textLabel = "Top Methods";
      var buttonText = $@" {textLabel} ".GetBeLabel(DotTraceCoreThemedIcons.Methods.Id.GetIcon(iconHostBase));
      var topMethodsToggle = buttonText.GetToggleButton(lifetime, textLabel);
      riderViewSettingsProvider.ShowTopMethods.BindTwoWayRd(lifetime, topMethodsToggle.IsChecked);
      
      return topMethodsToggle;
    }
  }
}
