using System.Collections.Generic;
using System.Drawing;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Resources;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.InTest
{
  /// <summary>The resource editor of the headless test mode: it has imported the image into the project .resx file
  /// before it is shown, as a user of the dialog would.</summary>
  internal class TestResourceEditorForm : ResourceEditor
  {
    public TestResourceEditorForm(ProjectResourceFile file, string resourceName, string imagePath)
    {
      var image = Image.FromFile(imagePath);
      var resource = file.AddResource(PreprocessName(resourceName), image);
      CreatedProjectResources.Add(new CreatedProjectResource(imagePath, resource.ID, file, file.StrongTypeName));
      AddedResource = new AddedResourceInfo(image, resource);
    }

    public override List<CreatedProjectResource> CreatedProjectResources { get; } = new List<CreatedProjectResource>();
  }
}
