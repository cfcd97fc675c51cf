/*
 * Provides a property-grid editor for Image properties that opens a modal resource dialog when a
 * JetProjectResourceService is reachable. EditValue shows the dialog through the Windows Forms
 * editor service. On OK it registers the newly created resources with the resource service; on
 * cancel it removes them from their files again. It stores the chosen project resource in the
 * component site's dictionary service under a per-property key, so the next edit reopens on it.
 * Unsited components fall back to the stock ImageEditor, and PaintValue draws the current image
 * into the grid cell.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using JetBrains.Diagnostics;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Methods;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Views.Controls;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Resources
{
    public class JetResourceEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            if (context?.PropertyDescriptor == null)
                return UITypeEditorEditStyle.None;

            var type = context.PropertyDescriptor.PropertyType;
            // Modal is chosen only for Image-assignable property types while the project resource
            // service is available; every other case gets the base style.
            if (typeof(Image).IsAssignableFrom(type) && context.TryGetService<JetProjectResourceService>() != null)
            {
                return UITypeEditorEditStyle.Modal;
            }

            return base.GetEditStyle(context);
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            if (context?.PropertyDescriptor == null || context.Instance == null || provider == null)
                return value;

            // Without a sited component there is no dictionary service in which to remember the
            // chosen resource, so the stock image editor takes over.
            if (!(context.Instance is IComponent it) || it.Site == null)
                return UseDefaultEditor(context, value);

            // The editor and resource services come from the context, while the dictionary comes
            // from the component's site; NotNull asserts that each one exists.
            var editorService = context.GetService<IWindowsFormsEditorService>().NotNull("editorService != null");
            var dictionaryService = it.Site.GetService<IDictionaryService>().NotNull("dictionaryService != null");
            var resourceSevice = context.GetService<JetProjectResourceService>().NotNull("resourceSevice != null");

            // The key is built from the property name: a property named BackgroundImage stores
            // under "JetProjectResource-BackgroundImage", so each image property of the component
            // remembers its own resource.
            var resourceKey = "JetProjectResource-" + context.PropertyDescriptor.NotNull("PropertyDescriptor != null").Name;

            ResourceEditor GetResourceEditor()
            {
                if (context is InTest.TestEventsHandler.TestTypeDescriptorContext)
                    return provider.GetService<InTest.TestResourceEditorForm>();

                // Reopen on the project resource stored for this property by an earlier edit.
                // Otherwise start from the current value, which is null if it is not an Image.
                if (dictionaryService.GetValue(resourceKey) is ProjectResource projectResource)
                    return new JetResourceEditorDialog(provider, projectResource);

                return new JetResourceEditorDialog(provider, value as Image);
            }

            var editor = GetResourceEditor();
            // On cancel, resources the dialog created in this session are taken out of their
            // resource files again, and the old value is kept.
            if (editorService.ShowDialog(editor) != DialogResult.OK)
            {
                foreach (var createdResource in editor.CreatedProjectResources)
                    createdResource.File.RemoveResource(createdResource.ResourceName);

                return value;
            }

            // Created resources are registered only after OK, so a cancelled dialog leaves the
            // resource service untouched.
            foreach (var createdResource in editor.CreatedProjectResources)
                resourceSevice.AddProjectResourceItem(createdResource);

            var addedResource = editor.AddedResource;
            // An Empty project resource means a plain value was chosen rather than a project
            // resource. The stored key is cleared so the next edit does not reopen the earlier
            // resource.
            if (addedResource.ProjectResource == ProjectResource.Empty)
            {
                dictionaryService.SetValue(resourceKey, null);
                return addedResource.Value;
            }

            dictionaryService.SetValue(resourceKey, addedResource.ProjectResource);
            return addedResource.ProjectResource.Image;
        }

        public override bool GetPaintValueSupported(ITypeDescriptorContext context)
        {
            // Always true, so the grid calls PaintValue for any value; PaintValue itself skips
            // anything that is not an Image.
            return true;
        }

        public override void PaintValue(PaintValueEventArgs e)
        {
            if (!(e.Value is Image image))
                return;

            e.Graphics.DrawRectangle(SystemPens.WindowFrame, e.Bounds);
            e.Graphics.DrawImage(image, e.Bounds);
        }

        private static object UseDefaultEditor(ITypeDescriptorContext context, object value)
        {
            var propertyType = context.PropertyDescriptor.NotNull("PropertyDescriptor != null").PropertyType;
            // Non-Image properties come back unchanged instead of being edited.
            if (!typeof(Image).IsAssignableFrom(propertyType))
                return value;

            return new ImageEditor().EditValue(context, value);
        }
    }
}
