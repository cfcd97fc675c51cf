using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Loading;
using JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model;
using JetBrains.Util;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.InTest
{
  /// <summary>What the IDE's tests ask of a designer in headless mode, done as a user would do it in the designer
  /// window; a failure is reported as the designer's error.</summary>
  public static class TestEventsHandler
  {
    /// <summary>Shows the handler of the component's event, named anew if it has none, as a double click in the events
    /// tab does.</summary>
    public static void RegisterGeneratorHandler(Lifetime lifetime, ISignal<TestEventHandler> generateEventHandler, JetDesignSurface designSurface,
      IViewableProperty<ExternalException> errorMessage)
    {
      generateEventHandler.Advise(lifetime, request => Run(errorMessage, () =>
      {
        var component = designSurface.GetService<IDesignerHost>().Container.Components[request.ComponentName];
        var eventBindingService = designSurface.GetService<IEventBindingService>();
        var eventDescriptor = TypeDescriptor.GetEvents(component)[request.EventName];
        var eventProperty = eventBindingService.GetEventProperty(eventDescriptor);
        if (eventProperty.GetValue(component) == null)
          eventProperty.SetValue(component, eventBindingService.CreateUniqueMethodName(component, eventDescriptor));
        eventBindingService.ShowCode(component, eventDescriptor);
      }));
    }

    /// <summary>Puts a control of the item's type on the form, as a drop from the toolbox does, and asks for an update.</summary>
    public static void RegisterAddItemHandler(Lifetime lifetime, ISignal<Protocol.Model.ToolboxItem> addElementToSurface, JetDesignSurface designSurface,
      IViewableProperty<ExternalException> errorMessage, ISignal<bool> requestUpdate)
    {
      addElementToSurface.Advise(lifetime, item => Run(errorMessage, () =>
      {
        var typeResolutionService = designSurface.GetService<JetTypeResolutionService>();
        var assemblyPath = FileSystemPath.Parse(item.AssemblyPath.Path);
        typeResolutionService.AddSearchableDirectory(assemblyPath.Directory);
        var assembly = typeResolutionService.GetAssembly(AssemblyName.GetAssemblyName(assemblyPath.FullPath), true);
        var host = designSurface.GetService<IDesignerHost>();
        using (var transaction = host.CreateTransaction("Add " + item.Fqn))
        {
          foreach (var component in new System.Drawing.Design.ToolboxItem(typeResolutionService.GetType(item.Fqn, assembly)).CreateComponents(host))
            if (component is Control control)
              ((Control) host.RootComponent).Controls.Add(control);
          transaction.Commit();
        }
        requestUpdate.Fire(true);
      }));
    }

    /// <summary>Imports the image into the project .resx file and sets it as the component's property, as the resource
    /// editor of the property grid does.</summary>
    public static void RegisterGlobalResourceHandler(Lifetime lifetime, JetDesignSurface designSurface, ISignal<TestGlobalResource> generateGlobalResource,
      IViewableProperty<ExternalException> errorMessage)
    {
      generateGlobalResource.Advise(lifetime, request => Run(errorMessage, () =>
      {
        var component = designSurface.GetService<IDesignerHost>().Container.Components[request.ComponentName];
        var property = TypeDescriptor.GetProperties(component)[request.PropertyName];
        var resourceFile = designSurface.GetService<JetProjectResourceService>().GetProjectResourceFile(request.ResourceTypeName);
        var context = new TestTypeDescriptorContext(designSurface, component, property,
          new TestResourceEditorForm(resourceFile, request.ResourceName, request.ImagePath.Path));
        var editor = (UITypeEditor) property.GetEditor(typeof(UITypeEditor));
        property.SetValue(component, editor.EditValue(context, context, property.GetValue(component)));
      }));
    }

    private static void Run(IViewableProperty<ExternalException> errorMessage, Action action)
    {
      try
      {
        action();
      }
      catch (Exception e)
      {
        errorMessage.Value = new ExternalException(e.Message, e.ToString(), ExceptionPresentation.Default);
      }
    }

    /// <summary>The property being edited, and an editor service whose dialogs are accepted without being shown.</summary>
    public class TestTypeDescriptorContext : ITypeDescriptorContext, IWindowsFormsEditorService
    {
      private readonly IServiceProvider myProvider;
      private readonly TestResourceEditorForm myResourceEditor;

      internal TestTypeDescriptorContext(IServiceProvider provider, IComponent component, PropertyDescriptor property, TestResourceEditorForm resourceEditor)
      {
        myProvider = provider;
        myResourceEditor = resourceEditor;
        Instance = component;
        PropertyDescriptor = property;
      }

      public IContainer Container => (Instance as IComponent)?.Site?.Container;
      public object Instance { get; }
      public PropertyDescriptor PropertyDescriptor { get; }

      public object GetService(Type serviceType)
      {
        if (serviceType == typeof(IWindowsFormsEditorService)) return this;
        if (serviceType == typeof(TestResourceEditorForm)) return myResourceEditor;
        return myProvider.GetService(serviceType);
      }

      public bool OnComponentChanging() => true;

      public void OnComponentChanged()
      {
      }

      public DialogResult ShowDialog(Form dialog) => DialogResult.OK;

      public void DropDownControl(Control control)
      {
      }

      public void CloseDropDown()
      {
      }
    }
  }
}
