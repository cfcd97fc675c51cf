/*
 * Holds the project's resource files keyed by type name, each built from the file text and path
 * sent in plus the project folder. Newly created resource items are forwarded to the other side
 * through a signal.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Resources;
using JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model;
using JetBrains.Util;
using ProjectResource = JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model.ProjectResource;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services
{
  public class JetProjectResourceService
  {
    [NotNull] private readonly ISignal<ProjectResourceItem> myAddProjectResourceItem;

    [NotNull]
    private readonly Dictionary<string, ProjectResourceFile> myResourceFiles =
      new Dictionary<string, ProjectResourceFile>();

    public JetProjectResourceService([NotNull] IEnumerable<ProjectResource> resources,
                                     string projectFolder,
                                     ISignal<ProjectResourceItem> addProjectResourceItem)
    {
      myAddProjectResourceItem = addProjectResourceItem;

      foreach (var resource in resources)
      {
        var typeName = resource.TypeName;

        // Dictionary.Add throws ArgumentException when two resources share a type name, so type
        // names must be unique.
        myResourceFiles.Add(typeName,
                            new ProjectResourceFile(resource.FileText, resource.ResourceFilePath.Path, typeName,
                                                    projectFolder));
      }
    }

    public void AddProjectResourceItem(CreatedProjectResource resource)
    {
      // Converts a created resource into a protocol item from its file's relative path, its
      // resource path, its name and its type name; the resource path and type name may be null.
      var projectResourceItem = new ProjectResourceItem(
        new FilePath(resource.File.RelativePath, true),
        new FilePath(resource.ResourcePath, false),
        resource.ResourceName,
        resource.TypeName
      );
      myAddProjectResourceItem.Fire(projectResourceItem);
    }

    [CanBeNull]
    public ProjectResourceFile GetProjectResourceFile(string type)
    {
      return myResourceFiles.TryGetValue(type);
    }

    /// <summary>
    /// Returns the dictionary's live value collection, typed as objects.
    /// </summary>
    public IEnumerable<object> GetAllProjectResourceFiles() => myResourceFiles.Values;
  }
}
