/*
 * Supplies designer options with a grid of the size given at construction, shown and snapped to,
 * with snap lines off. PopulateOptionCollection returns for any non-root collection, so
 * WindowsFormsDesigner/General is created only under the root.
 */
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms.Design;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Options
{
  internal class DesignerOptionServiceExt4Grid : DesignerOptionService
  {
    private readonly Size myGridSize;

    public DesignerOptionServiceExt4Grid(Size gridSize)
    {
      myGridSize = gridSize;
    }

    protected override void PopulateOptionCollection(DesignerOptionCollection options)
    {
      if (options.Parent != null) return;

      var designerOptions = new DesignerOptions {GridSize = myGridSize, SnapToGrid = true, ShowGrid = true, UseSnapLines = false, UseSmartTags = true};
      var designerCollection = CreateOptionCollection(options, "WindowsFormsDesigner", null);
      CreateOptionCollection(designerCollection, "General", designerOptions);
    }
  }
}
