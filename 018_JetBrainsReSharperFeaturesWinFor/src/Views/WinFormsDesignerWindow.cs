using System;
using System.CodeDom;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Views.Controls;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Views
{
  /// <summary>The window of a designer: the surface control filling it, focused when the IDE focuses the designer, and
  /// on Windows embedded into the IDE's window whose handle the IDE gives.</summary>
  public class WinFormsDesignerWindow : Form
  {
    public WinFormsDesignerWindow(Lifetime lifetime, DesignSurfaceManager surfaceManager, IViewableProperty<bool> focused, IViewableProperty<long> rootWindowId)
    {
      DesignerForm = new WindowsFormsDesignerSurfaceControl(lifetime, surfaceManager) { Dock = DockStyle.Fill };
      Controls.Add(DesignerForm);
      focused.Advise(lifetime, isFocused =>
      {
        if (isFocused) DesignerForm.Focus();
      });
      rootWindowId.Advise(lifetime, windowId =>
      {
        if (windowId != 0 && Environment.OSVersion.Platform == PlatformID.Win32NT) SetParent(Handle, new IntPtr(windowId));
      });
    }

    public WindowsFormsDesignerSurfaceControl DesignerForm { get; }

    public void BuildSurface(CodeCompileUnit unit) => DesignerForm.DisplayControl(unit);

    public void ReloadSurface(CodeCompileUnit unit) => DesignerForm.DisplayControl(unit);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetParent(IntPtr child, IntPtr newParent);
  }
}
