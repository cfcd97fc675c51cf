using System;
using System.CodeDom;
using System.Windows.Forms;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Views.Controls
{
  /// <summary>A control that shows a design surface: of a form's CodeDom tree, or of a root component's type.</summary>
  public abstract class DesignerUserControl : UserControl
  {
    protected abstract void InitializeSurface();

    public abstract void DisplayControl(CodeCompileUnit designerCompileUnit);

    public abstract void DisplayControl(Type rootComponentType);
  }
}
