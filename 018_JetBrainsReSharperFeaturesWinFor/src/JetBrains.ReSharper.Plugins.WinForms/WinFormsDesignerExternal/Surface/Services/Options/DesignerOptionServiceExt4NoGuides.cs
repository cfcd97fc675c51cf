/*
 * Supplies designer options with no visual guides. The fixed 8 by 8 grid is neither shown nor
 * snapped to, snap lines are off, and only smart tags stay on. Options are created only under the
 * root collection.
 */
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms.Design;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Options
{
  internal class DesignerOptionServiceExt4NoGuides : DesignerOptionService
  {
    protected override void PopulateOptionCollection(DesignerOptionCollection options)
    {
      if (options.Parent != null) return;

      var designerOptions = new DesignerOptions { GridSize = new Size(8, 8), SnapToGrid = false, ShowGrid = false, UseSnapLines = false, UseSmartTags = true };
      var designerCollection = CreateOptionCollection(options, "WindowsFormsDesigner", null);
      CreateOptionCollection(designerCollection, "General", designerOptions);
    }
  }
}
