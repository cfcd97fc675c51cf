// Stand-in for Visual Studio's UWP test host runtime provider. vstest gives the runs of a UWP app's recipe (.appxrecipe,
// whose framework it infers as Uap,Version=v10.0) to the provider that takes that framework. A UWP app cannot be deployed
// and started here, so it hands on to the package's default test host manager: that maps the recipe to the app's
// executable through the app's manifest and starts vstest's own test host for it, through the run's launcher when the
// client gives one (the UWP adapter's TestHostLauncher, which asks the IDE).
using Microsoft.VisualStudio.TestPlatform.CrossPlatEngine.Hosting;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Host;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Utilities;

namespace UwpTestHost
{
  [ExtensionUri("HostProvider://UwpTestHost")]
  [FriendlyName("UwpTestHost")]
  public class UwpTestHostManager : DefaultTestHostManager, ITestRuntimeProvider
  {
    public new bool CanExecuteCurrentRunConfiguration(string runsettingsXml) =>
      XmlRunSettingsUtilities.GetRunConfigurationNode(runsettingsXml).TargetFramework.Name.StartsWith("Uap");
  }
}
