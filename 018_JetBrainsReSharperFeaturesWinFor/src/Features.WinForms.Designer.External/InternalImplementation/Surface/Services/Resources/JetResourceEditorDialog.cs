using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Resources
{
  /// <summary>The editor of an Image property: picks an image of the project's .resx files, or imports an image file
  /// into one of them; left as it is, the property keeps its image (a resource of the form itself).</summary>
  internal class JetResourceEditorDialog : ResourceEditor
  {
    private readonly ListBox myResources = new ListBox { Dock = DockStyle.Fill, FormattingEnabled = true };
    private readonly List<ProjectResourceFile> myFiles;

    public JetResourceEditorDialog(IServiceProvider provider, ProjectResource projectResource) : this(provider)
    {
      // Setting SelectedItem raises SelectedIndexChanged, which sets AddedResource to this
      // resource, but only if an equal item is in the list.
      myResources.SelectedItem = projectResource;
    }

    public JetResourceEditorDialog(IServiceProvider provider, Image image) : this(provider)
    {
      // Until the user picks an entry, the current image stays the result, paired with
      // ProjectResource.Empty.
      AddedResource = new AddedResourceInfo(image, ProjectResource.Empty);
    }

    private JetResourceEditorDialog(IServiceProvider provider)
    {
      myFiles = provider.GetService<JetProjectResourceService>().GetAllProjectResourceFiles().Cast<ProjectResourceFile>().ToList();
      foreach (var file in myFiles)
        foreach (string id in file.GetAllFields())
          myResources.Items.Add(file[id].Value);
      // The cast assumes every list item is a ProjectResource. An item of any other type would
      // throw when the list formats it.
      myResources.Format += (sender, args) => args.Value = ((ProjectResource) args.ListItem).StrongTypeName + "." + ((ProjectResource) args.ListItem).ID;
      myResources.SelectedIndexChanged += (sender, args) =>
      {
        if (myResources.SelectedItem is ProjectResource resource)
          AddedResource = new AddedResourceInfo(resource.Image, resource);
      };

      var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
      var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
      var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
      var import = new Button { Text = "Import...", Enabled = myFiles.Count > 0 };
      import.Click += (sender, args) => Import();
      buttons.Controls.AddRange(new Control[] { cancel, ok, import });
      Controls.Add(myResources);
      Controls.Add(buttons);
      AcceptButton = ok;
      CancelButton = cancel;
      Text = "Select Resource";
    }

    public override List<CreatedProjectResource> CreatedProjectResources { get; } = new List<CreatedProjectResource>();

    private void Import()
    {
      using (var dialog = new OpenFileDialog { Filter = "Images|*.bmp;*.gif;*.jpg;*.jpeg;*.png;*.ico" })
      {
        if (dialog.ShowDialog(this) != DialogResult.OK)
          return;
        // myFiles[0] cannot be out of range, because Import is reached only from its button, which
        // is enabled only when myFiles holds a file. First throws if no file has the selected
        // resource's StrongTypeName.
        var file = myResources.SelectedItem is ProjectResource selected ? myFiles.First(f => f.StrongTypeName == selected.StrongTypeName) : myFiles[0];
        var resource = file.AddResource(PreprocessName(Path.GetFileNameWithoutExtension(dialog.FileName)), Image.FromFile(dialog.FileName));
        // Each import adds one entry, so several imports in one dialog leave one entry each.
        CreatedProjectResources.Add(new CreatedProjectResource(dialog.FileName, resource.ID, file, file.StrongTypeName));
        // Selecting the new entry raises SelectedIndexChanged, so AddedResource becomes the
        // imported resource.
        myResources.Items.Add(resource);
        myResources.SelectedItem = resource;
      }
    }
  }
}
