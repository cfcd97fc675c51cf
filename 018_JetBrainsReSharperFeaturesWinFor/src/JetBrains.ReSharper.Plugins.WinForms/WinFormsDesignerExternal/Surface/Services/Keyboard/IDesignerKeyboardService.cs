using System.Windows.Forms;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Keyboard
{
  /// <summary>Runs the designer command bound to the keys pressed on the design surface.</summary>
  public interface IDesignerKeyboardService
  {
    void HandleKey(Keys keyCode);
  }
}
