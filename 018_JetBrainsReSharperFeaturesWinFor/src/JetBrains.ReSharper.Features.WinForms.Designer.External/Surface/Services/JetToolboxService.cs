/*
 * Drives the designer's toolbox selection from a protocol toolbox item instead of from its own
 * item list, which is always empty. SetSelectedItem loads the item's assembly through the type
 * resolution service, wraps the resolved type in a ToolboxItem and stores its container. When the
 * designer uses that container, the assembly is referenced before the base handling runs. The
 * remembered assembly name links these two steps, so SetSelectedItem must run first.
 */
using System;
using System.Collections;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Reflection;
using JetBrains.Diagnostics;
using JetBrains.Metadata.Utils;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Loading;
using JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services
{
  public class JetToolboxService : ToolboxService
  {
    private readonly ILogger myLogger;
    private readonly JetTypeResolutionService myResolutionService;

    private AssemblyNameInfo myCurrentItemAssembly;

    public JetToolboxService(IServiceProvider container)
    {
      myLogger = container.GetService<ILogger>();
      myResolutionService = container.GetService<JetTypeResolutionService>().NotNull("JetTypeResolutionService must be initialized");
    }

    public void SetSelectedItem(JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model.ToolboxItem item)
    {
      System.Drawing.Design.ToolboxItem toolboxItem;
      if (item != null)
      {
        // The assembly's folder is added to the resolver's search directories before loading, so
        // the resolver also looks there.
        var itemAssemblyPath = FileSystemPath.Parse(item.AssemblyPath.Path);
        myLogger.Verbose($"Toolbox selection started: {item.Fqn}");
        var assemblyName = AssemblyName.GetAssemblyName(itemAssemblyPath.FullPath);

        myResolutionService.AddSearchableDirectory(itemAssemblyPath.Directory);
        var assembly = myResolutionService.GetAssembly(assemblyName, false);
        var type = myResolutionService.GetType(item.Fqn, assembly);

        toolboxItem = new System.Drawing.Design.ToolboxItem(type);

        // Kept for SelectedItemContainerUsed; it is left unchanged when the selection is cleared.
        myCurrentItemAssembly = AssemblyNameInfo.Parse(assemblyName.FullName);
        SelectedItemContainer = CreateItemContainer(toolboxItem, null);
        myLogger.Verbose($"Toolbox item selected: {toolboxItem.TypeName} :: {toolboxItem.AssemblyName}");
      }
      else
      {
        myLogger.Verbose("Toolbox item selected: NONE");
        // A null protocol item clears the current selection.
        toolboxItem = null;
      }

      ((IToolboxService) this).SetSelectedToolboxItem(toolboxItem);
    }

    protected override void SelectedItemContainerUsed()
    {
      myResolutionService.ReferenceAssembly(myCurrentItemAssembly);
      base.SelectedItemContainerUsed();
    }

    /// <summary>
    /// No item containers are ever listed, so the designer gets items only through the selection.
    /// </summary>
    protected override IList GetItemContainers()
    {
      return new ArrayList();
    }

    protected override IList GetItemContainers(string categoryName)
    {
      return new ArrayList();
    }

    protected override void Refresh()
    {
    }

    protected override ToolboxItemContainer SelectedItemContainer { get; set; }
    protected override CategoryNameCollection CategoryNames { get; }
    protected override string SelectedCategory { get; set; }
  }
}
