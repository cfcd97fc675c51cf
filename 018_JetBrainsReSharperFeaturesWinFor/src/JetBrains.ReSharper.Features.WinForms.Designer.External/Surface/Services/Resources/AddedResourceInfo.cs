/*
 * Pairs an image added through a resource editor with the project resource it belongs to, as an
 * immutable value.
 */
using System.Drawing;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Resources
{
  public readonly struct AddedResourceInfo
  {
    public Image Value { get; }

    public ProjectResource ProjectResource { get; }

    public AddedResourceInfo(Image value, ProjectResource projectResource)
    {
      Value = value;
      ProjectResource = projectResource;
    }
  }
}
