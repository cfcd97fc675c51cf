// Run under Mono beside the designer's assembly, for the rules that the designer process cannot be driven to from its
// IDE there (Mono's designer view takes no keyboard focus; Mono's CodeDom deserializer asks for generic types by their
// base name only):
//   keys <form.json> <component> <key>...: a design surface with the services the designer process gives it and the form
//     loaded; the component moved, then each key handled as pressed on the surface; after each, a line `--- <step>` and
//     the code regenerated;
//   types <assembly> <type|assembly>... -- <type name>...: the designer's type resolution over the project's output
//     assembly with the IDE's type-to-assembly cache; a line for each type name: the type resolved, or `null`.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.ReSharper.Features.WinForms.Designer.External;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Keyboard;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Loading;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.PostProcessors;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Resources;
using JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model;
using JetBrains.Util;
using JetBrains.Util.Logging;

public static class RulesDriver
{
  [STAThread]
  public static void Main(string[] args)
  {
    // Usage: types <assembly> <cache entries>... -- <names>...
    if (args[0] == "types")
    {
      var types = new JetTypeResolutionService(new[] { FileSystemPath.Parse(args[1]) }, new Signal<FilePath>(), Logger.GetLogger(typeof(RulesDriver)));
      // For "types a.dll T A -- N", the separator is at 4, so the cache is args 2 and 3 and the
      // names are everything after it. The "--" must be present.
      var separator = Array.IndexOf(args, "--");
      var resolution = new InnerTypeResolutionService(types, args.Skip(2).Take(separator - 2), new ViewableProperty<ExternalException>(null));
      foreach (var name in args.Skip(separator + 1))
        Console.WriteLine(resolution.GetType(name)?.ToString() ?? "null");
      return;
    }

    var surface = new JetDesignSurface(new DesignSurfaceManager());
    var typeResolution = new JetTypeResolutionService(new FileSystemPath[0], new Signal<FilePath>(), Logger.GetLogger(typeof(RulesDriver)));
    surface.AddService<ITypeResolutionService>(new InnerTypeResolutionService(typeResolution, new string[0], new ViewableProperty<ExternalException>(null)));
    var state = new ViewableProperty<ExternalDesignerState>(ExternalDesignerState.Idle);
    surface.AddService<IResourceService>(new JetResourceService(new Dictionary<CultureInfo, ResourceFile>(), state));
    surface.AddService(new JetDesignerStateService(state));
    surface.AddService<IDesignerChangeService>(new JetDesignerChangeService(surface));
    surface.AddService(new JetComponentChangeTrackingService(surface));
    surface.AddService<IJetDesignerUnitPostProcessor>(new JetDesignerCompileUnitPostProcessor(new CodeObjectProcessor()));
    var keyboard = new JetKeyboardService(surface);
    // These bindings let the key arguments drive undo and redo, for example "Control, Z".
    keyboard.AddBinding<JetUndoEngine>(Keys.Control | Keys.Z, undo => undo.TryUndo());
    keyboard.AddBinding<JetUndoEngine>(Keys.Control | Keys.Shift | Keys.Z, undo => undo.TryRedo());
    var updates = new Signal<DesignerStructureUpdate>();
    // Each update prints the regenerated InitializeComponent; a null update prints an empty line.
    updates.Advise(Lifetime.Eternal, update => Console.WriteLine(update?.InitializeComponent));
    var loader = new JetDesignerLoader(surface, updates);
    surface.AddService(loader);
    loader.Load(File.ReadAllText(args[1]).TryGetCompileUnit());

    var component = surface.GetService<IDesignerHost>().Container.Components[args[2]];
    Console.WriteLine("--- moved");
    // Set through the property descriptor so the change is raised as a component change, as a move
    // on the surface is.
    TypeDescriptor.GetProperties(component)["Location"].SetValue(component, new Point(40, 40));
    // Each flush emits an update, printed after that step's "---" line.
    loader.Flush();
    foreach (var keys in args.Skip(3))
    {
      Console.WriteLine("--- " + keys);
      // Key names parse as a Keys flags value, so "Control, Shift, Z" gives Ctrl+Shift+Z.
      keyboard.HandleKey((Keys) Enum.Parse(typeof(Keys), keys));
      loader.Flush();
    }
  }
}
