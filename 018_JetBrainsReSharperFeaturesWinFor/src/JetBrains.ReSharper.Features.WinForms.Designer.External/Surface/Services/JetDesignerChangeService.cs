/*
 * Tracks whether the user has changed the design surface since the last ClearState. It listens to
 * the host's component add, change, remove and rename events and sets a flag, ignoring any change
 * made while the host is loading.
 */
using System;
using System.ComponentModel.Design;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services
{
  public class JetDesignerChangeService : IDesignerChangeService
  {
    private readonly IDesignerHost myDesignerHost;

    public JetDesignerChangeService(IServiceProvider serviceProvider)
    {
      myDesignerHost = serviceProvider.GetService<IDesignerHost>();

      var changeService = serviceProvider.GetService<IComponentChangeService>();
      changeService.ComponentAdded += OnSurfaceChanged;
      changeService.ComponentChanged += OnSurfaceChanged;
      changeService.ComponentRemoved += OnSurfaceChanged;
      changeService.ComponentRename += OnSurfaceChanged;
    }

    public virtual bool DesignerStateChanged { get; private set; }

    public void ClearState() => DesignerStateChanged = false;

    private void OnSurfaceChanged(object sender, EventArgs e)
    {
      if (myDesignerHost.Loading)
        return;

      // Any change to an event property marks the state, even when its old value was null, as when
      // a handler is first bound.
      if (e is ComponentChangedEventArgs componentChangedEventArgs &&
          componentChangedEventArgs.Member != null &&
          componentChangedEventArgs.Member.GetType().Name.Equals("EventPropertyDescriptor"))
        DesignerStateChanged = true;

      // Other property changes whose old value was null do not count.
      if (e is ComponentChangedEventArgs changedEventArgs && changedEventArgs.OldValue == null)
        return;

      DesignerStateChanged = true;
    }
  }
}
