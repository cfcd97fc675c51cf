using Xamarin.Forms;
using Xamarin.Forms.Xaml;

[assembly: XamlResourceId("Tests.HotReload.ReloadablePage.xaml", "HotReload/ReloadablePage.xaml", typeof(Tests.HotReload.ReloadablePage))]

namespace Tests.HotReload
{
  /// <summary>A page of an app, as the Xamarin.Forms build makes it from ReloadablePage.xaml.</summary>
  [XamlFilePath("HotReload/ReloadablePage.xaml")]
  public class ReloadablePage : ContentPage
  {
    public ReloadablePage()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Loads the XAML that the assembly's XamlResourceId registers for this type.
    /// </summary>
    private void InitializeComponent()
    {
      this.LoadFromXaml(typeof(ReloadablePage));
    }
  }
}
