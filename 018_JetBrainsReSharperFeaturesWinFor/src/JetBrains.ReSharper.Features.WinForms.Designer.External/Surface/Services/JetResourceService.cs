/*
 * Gives the designer a resource reader and writer per culture, each backed by a ResourceFile that
 * shares the designer state property. A file for an unseen culture is created on first request and
 * added to the dictionary given to the constructor, so the caller sees it too. Flush then collects
 * the dirty files as protocol resources.
 */
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Globalization;
using System.Resources;
using JetBrains.Annotations;
using JetBrains.Collections;
using JetBrains.Collections.Viewable;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Resources;
using JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services
{
  public class JetResourceService : IResourceService
  {
    private readonly Dictionary<CultureInfo, ResourceFile> myResources;
    private readonly IViewableProperty<ExternalDesignerState> myDesignerState;

    public JetResourceService(Dictionary<CultureInfo, ResourceFile> resources,
                              IViewableProperty<ExternalDesignerState> designerState)
    {
      myResources = resources;
      myDesignerState = designerState;
    }

    public IResourceReader GetResourceReader(CultureInfo info)
    {
      var resourceFile = GetOrCreateResourceFile(info);
      return resourceFile.GetReader();
    }

    public IResourceWriter GetResourceWriter(CultureInfo info)
    {
      var resourceFile = GetOrCreateResourceFile(info);
      return resourceFile.GetWriter();
    }

    [NotNull]
    private ResourceFile GetOrCreateResourceFile(CultureInfo info)
    {
      // The reader and writer for one culture come from the same ResourceFile instance.
      if (myResources.TryGetValue(info, out var resourceFile))
        return resourceFile;

      resourceFile = new ResourceFile(myDesignerState);
      myResources.Add(info, resourceFile);
      return resourceFile;
    }

    [NotNull]
    public List<Resource> Flush()
    {
      var resources = new List<Resource>();
      // Files not marked Dirty are skipped, so a set of untouched cultures yields an empty list;
      // nothing here resets a file's state after collecting it.
      foreach (var (info, resourceFile) in myResources)
      {
        if (resourceFile.State == ResourceFile.ResourceState.Dirty)
          resources.Add(new Resource(info.IetfLanguageTag, resourceFile.Buffer));
      }

      return resources;
    }
  }
}
