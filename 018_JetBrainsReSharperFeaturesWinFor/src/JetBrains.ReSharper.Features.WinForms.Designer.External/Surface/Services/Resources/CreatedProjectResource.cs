/*
 * Describes a resource created in a project resource file: its name, its owning file, and a
 * resource path and type name that may both be null. JetProjectResourceService turns it into a
 * protocol item.
 */
using JetBrains.Annotations;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Resources
{
  public readonly struct CreatedProjectResource
  {
    public string ResourcePath { get; }
    public string ResourceName { get; }
    public ProjectResourceFile File { get; }
    [CanBeNull]
    public string TypeName { get; }

    public CreatedProjectResource([CanBeNull] string resourcePath,
                                  string resourceName,
                                  ProjectResourceFile file,
                                  [CanBeNull] string typeName)
    {
      ResourcePath = resourcePath;
      ResourceName = resourceName;
      File = file;
      TypeName = typeName;
    }
  }
}
