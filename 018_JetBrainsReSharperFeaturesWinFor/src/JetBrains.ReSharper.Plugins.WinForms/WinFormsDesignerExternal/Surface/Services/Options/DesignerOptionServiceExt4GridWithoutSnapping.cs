/*
 * Supplies designer options like the grid variant but without snapping. The grid of the given size
 * is shown, SnapToGrid and snap lines are off, and smart tags are on. Only the root collection is
 * populated, with WindowsFormsDesigner and a General child holding these options.
 */
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms.Design;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Options
{
  internal class DesignerOptionServiceExt4GridWithoutSnapping : DesignerOptionService
  {
    private readonly Size myGridSize;

    public DesignerOptionServiceExt4GridWithoutSnapping(Size gridSize)
    {
      myGridSize = gridSize;
    }

    protected override void PopulateOptionCollection(DesignerOptionCollection options)
    {
      if (options.Parent != null) return;

      var designerOptions = new DesignerOptions();
      designerOptions.GridSize = myGridSize;
      designerOptions.SnapToGrid = false;
      designerOptions.ShowGrid = true;
      designerOptions.UseSnapLines = false;
      designerOptions.UseSmartTags = true;
      var designerCollection = CreateOptionCollection(options, "WindowsFormsDesigner", null);
      CreateOptionCollection(designerCollection, "General", designerOptions);
    }
  }
}
