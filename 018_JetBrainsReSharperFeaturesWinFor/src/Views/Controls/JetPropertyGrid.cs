using System.ComponentModel.Design;
using System.Linq;
using System.Windows.Forms;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Views.Controls
{
  /// <summary>The property grid of the designer: the components selected on the surface, with their events.</summary>
  public class JetPropertyGrid : PropertyGrid
  {
    public void SetSelectedObject(ISelectionService selectionService) =>
      SelectedObjects = selectionService.GetSelectedComponents().Cast<object>().ToArray();

    public void ShowEvents(bool show) => ShowEventsButton(show);
  }
}
