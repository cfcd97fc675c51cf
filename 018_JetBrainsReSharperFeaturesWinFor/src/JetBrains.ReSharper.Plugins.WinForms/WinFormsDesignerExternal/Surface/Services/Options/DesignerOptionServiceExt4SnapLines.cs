/*
 * Supplies designer options that turn snap lines and smart tags on and leave other DesignerOptions
 * settings at their defaults, under WindowsFormsDesigner/General in the root collection only.
 */
using System.ComponentModel.Design;
using System.Windows.Forms.Design;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Options
{
  internal class DesignerOptionServiceExt4SnapLines : DesignerOptionService
  {
    protected override void PopulateOptionCollection(DesignerOptionCollection options)
    {
      if (options.Parent != null) return;

      var designerOptions = new DesignerOptions { UseSnapLines = true, UseSmartTags = true };
      var designerCollection = CreateOptionCollection(options, "WindowsFormsDesigner", null);
      CreateOptionCollection(designerCollection, "General", designerOptions);
    }
  }
}
