/*
 * Runs the Windows Forms designer in a separate process and connects it to the protocol model. The
 * overrides set up the logger, the protocol model and the WinFormsApplication dispatcher. When the
 * environment model arrives, common services are registered on one DesignSurfaceManager that all
 * designers share. Each entry in ActiveDesigners gets its own window and surface, per-designer
 * services and a loaded compile unit. Subscriptions then turn surface edits into DesignerState
 * changes and protocol requests into flushes or reloads. FillCommonServices registers myScheduler
 * as it stands, so it relies on InitDispatcher having already set it.
 */
using System;
using System.CodeDom;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Design;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Core;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Utils;
using JetBrains.Platform.RdFramework.ExternalProcess;
using JetBrains.ReSharper.Features.WinForms.Designer.External.InTest;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Keyboard;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Loading;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.PostProcessors;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Resources;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Views;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Views.Controls;
using JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Keys = System.Windows.Forms.Keys;
using ToolboxItem = JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model.ToolboxItem;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External
{
  /// <summary>
  /// Binds the endpoint to the process model it serves and to the WinFormsApplication used as its
  /// dispatcher; the constructor passes the base the name of the parent-process-id environment
  /// variable.
  /// </summary>
  [UsedImplicitly]
  internal class WinFormsDesignerEndPoint : ProtocolEndPoint<WinFormsProcessModel, WinFormsApplication>
  {
    /// <summary>
    /// One manager for every designer in the process: it holds the common services and tracks which
    /// surface is active.
    /// </summary>
    private readonly DesignSurfaceManager mySurfaceManager;

    protected override string ProtocolName { get; } = "Windows Forms External Designer";

    /// <summary>
    /// Null until InitDispatcher runs; FillCommonServices registers it as IScheduler.
    /// </summary>
    [CanBeNull]
    private WinFormsApplication myScheduler;

    /// <summary>
    /// Set by the first designer that sees the headless variable and never reset; it selects the
    /// test variants of the change service and the loader.
    /// </summary>
    private static bool ourIsInTest;

    public WinFormsDesignerEndPoint()
        : base("WINFORMS_DESIGNER_PARENT_PROCESS_PID")
    {
      // Both calls come before any window is created, which SetCompatibleTextRenderingDefault
      // requires.
      System.Windows.Forms.Application.EnableVisualStyles();
      System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
      mySurfaceManager = new DesignSurfaceManager();
    }

    protected override void InitLogger(Lifetime lifetime, string path)
    {
      // The base config is always applied; the file listener is added only if the path parses, so
      // an empty or invalid path means no log file.
      LogManager.Instance.SetConfig(new XmlLogConfigModel(), false);
      var fileSystemPath = FileSystemPath.TryParse(path);
      if (fileSystemPath.IsNullOrEmpty()) return;
      var fileListener = new FileLogEventListener(fileSystemPath);
      // The listener is tied to the lifetime and receives everything from TRACE up.
      LogManager.Instance.AddOmnipresentLogger(lifetime, fileListener, LoggingLevel.TRACE);
    }

    protected override WinFormsProcessModel InitModel(Lifetime lifetime, JetBrains.Rd.Impl.Protocol protocol)
    {
      Logger.Info("Init model");

      var model = new WinFormsProcessModel(lifetime, protocol);
      // Common services are registered for each environment value delivered; the environment
      // lifetime is ignored.
      model.Environment.View(lifetime, (environmentLifetime, environmentModel) => OnEnvironmentInfoDelivered(environmentModel, model));
      // Each designer added gets its own lifetime, and removing it ends that lifetime, which
      // closes the designer window below. The collection key is unused.
      model.ActiveDesigners.View(lifetime, OnDesignerInfoDelivered);
      Logger.Verbose("Firing 'Initialized' event");
      model.ExitProcess.Advise(lifetime, Terminate);
      return model;
    }

    private void OnEnvironmentInfoDelivered(WinFormsDesignerEnvironmentModel environmentModel, [NotNull] WinFormsProcessModel processModel)
    {
      // Process-wide: from here on, every Image-typed property in the property grid is edited with
      // JetResourceEditor.
      TypeDescriptor.AddAttributes(typeof(Image), new EditorAttribute(typeof(JetResourceEditor), typeof(UITypeEditor)));
      mySurfaceManager.AddService<ILogger>(Logger);
      FillCommonServices(environmentModel, processModel, mySurfaceManager);
    }

    private void OnDesignerInfoDelivered(Lifetime lifetime, int _, [NotNull] DesignerModel designerModel)
    {
      var designerWindow = CreateRootForm(lifetime, designerModel.Focused, designerModel.RootWindowId);
      var designSurface = (JetDesignSurface)designerWindow.DesignerForm.DesignSurface;

      // Must run before the change service and loader are chosen, because it is what sets
      // ourIsInTest.
      SubscribesOnTestModel(lifetime, designerModel, designSurface);

      designerModel.Focused.Advise(lifetime, isFocused =>
      {
        // Only gaining focus changes the active surface; losing it leaves the manager's choice as
        // is.
        if (isFocused) mySurfaceManager.ActiveDesignSurface = designSurface;
      });

      var exceptionService = new DesignerExceptionService(designerModel.ErrorMessage);
      designSurface.AddService(exceptionService);

      // Filled by InnerTypeResolutionService; on a failed load it is reported ahead of the load
      // error and then cleared, so it is shown once.
      var coreException = new ViewableProperty<ExternalException>(null);

      designSurface.Loaded += (sender, args) =>
      {
        var exception = designSurface.LoadErrors.OfType<Exception>().FirstOrDefault();
        // The state is InternalError if LoadErrors holds any Exception, otherwise Idle.
        designerModel.DesignerState.Value = exception != null ? ExternalDesignerState.InternalError : ExternalDesignerState.Idle;
        if (exception != null)
        {
          if (coreException.Value != null)
          {
            exceptionService.ProcessException(coreException.Value);
            coreException.Value = null;
          }
          exceptionService.ProcessException(exception);
          var exceptionList = designSurface.LoadErrors.OfType<Exception>().ToList();
          exceptionList.ForEach(e => Logger.Error(e));

          // An extra full-screen message is added when the collected errors are recognised as
          // Visual Studio related.
          if (VsComparabilityProcessor.HasVsRelatedErrors(exceptionList))
            exceptionService.ProcessException(new ExternalException(VsComparabilityProcessor.ComparabilityProblemMessage, exception.PrintToString(), ExceptionPresentation.FullScreen));
        }


        // Both subscriptions live as long as the designer: picking a toolbox item in the IDE
        // selects it on the surface, and dropping a component clears the IDE toolbox selection.
        designerModel.SelectedToolboxItem.Advise(lifetime, (ToolboxItem item) => (designSurface.GetService<IToolboxService>() as JetToolboxService)?.SetSelectedItem(item));

        designerWindow.DesignerForm.ComponentAdded.Advise(lifetime, o => designerModel.ClearToolboxSelection.Fire());
      };

      // If the tree does not yield a compile unit, the error is reported and the method returns
      // before the request, reload and change subscriptions are made.
      var unit = designerModel.DesignerTree.TryGetCompileUnit();

      if (unit == null)
      {
        exceptionService.ProcessException(new ExternalException("Failed to complete designer loading", "", ExceptionPresentation.Default));
        designerModel.DesignerState.Value = ExternalDesignerState.InternalError;
        return;
      }
      try
      {
        // Throws if the unit has no namespace; the catch below reports it and sets InternalError.
        var nameSpace = unit.Namespaces[0].Name;

        designSurface.AddService(designerWindow.DesignerForm);
        designerModel.DesignerState.Value = ExternalDesignerState.Loading;

        var eventBindingService = new JetDefaultEventBindingService(designSurface, designerModel.ExistingHandlers, designerModel.GenerateEventHandler, designerModel.ShowEventHandler, Logger);
        designSurface.AddService<IEventBindingService>(eventBindingService);

        var changeTrackingService = new JetComponentChangeTrackingService(designSurface);
        designSurface.AddService(changeTrackingService);

        var typeResolutionService = designSurface.GetService<JetTypeResolutionService>();
        // Wraps the surface's JetTypeResolutionService together with this designer's
        // type-to-assembly cache and the shared coreException slot.
        var innerTypeResolutionService = new InnerTypeResolutionService(typeResolutionService, designerModel.TypeToAssemblyCache, coreException);
        designSurface.AddService<ITypeResolutionService>(innerTypeResolutionService);

        // One resource file per culture; a duplicate or unknown culture name throws here and ends
        // in InternalError.
        var files = designerModel.FileResources.ToDictionary
            (r => CultureInfo.GetCultureInfo(r.Culture), r => new ResourceFile(r.FileText, designerModel.DesignerState));

        var resourceService = new JetResourceService(files, designerModel.DesignerState);
        designSurface.AddService<IResourceService>(resourceService);

        var commandProcessor = new CodeObjectProcessor();

        // Processors are applied to code objects by the compile-unit post-processor; this one
        // clears UserData on every object.
        commandProcessor.AddProcessor(o =>
        {
          o.UserData.Clear();
        });

        commandProcessor.AddProcessor(o =>
        {
          if (!(o is CodeTypeReference reference)) return;

          var baseType = reference.BaseType;
          // Only names that both start with "ns." and end with ".ns" are trimmed. With namespace
          // App, "App.Forms.App" loses 4 characters and becomes "Forms.App", while "App.Form1"
          // stays as is.
          if (!(baseType.StartsWith(nameSpace + ".") && baseType.EndsWith("." + nameSpace))) return;

          reference.BaseType = reference.BaseType.Substring(nameSpace.Length + 1);
        });

        designSurface.AddService<IJetDesignerUnitPostProcessor>(new JetDesignerCompileUnitPostProcessor(commandProcessor));

        var keyboardService = new JetKeyboardService(designSurface);
        designSurface.AddService<IDesignerKeyboardService>(keyboardService);

        // Each shortcut runs an action on the named service; Ctrl+Z undoes, and Ctrl+Shift+Z
        // redoes through the same JetUndoEngine.
        keyboardService.AddBinding<IMenuCommandService>(Keys.Control | Keys.C, mcs => mcs.GlobalInvoke(StandardCommands.Copy));
        keyboardService.AddBinding<IMenuCommandService>(Keys.Control | Keys.V, mcs => mcs.GlobalInvoke(StandardCommands.Paste));
        keyboardService.AddBinding<IMenuCommandService>(Keys.Control | Keys.X, mcs => mcs.GlobalInvoke(StandardCommands.Cut));
        keyboardService.AddBinding<IMenuCommandService>(Keys.Delete, mcs => mcs.GlobalInvoke(StandardCommands.Delete));
        keyboardService.AddBinding<JetUndoEngine>(Keys.Control | Keys.Z, undoService => undoService.TryUndo());
        keyboardService.AddBinding<JetUndoEngine>(Keys.Control | Keys.Shift | Keys.Z, undoService => undoService.TryRedo());
        keyboardService.AddBinding<IMenuCommandService>(Keys.Control | Keys.A, mcs => mcs.GlobalInvoke(StandardCommands.SelectAll));

        var designerStateService = new JetDesignerStateService(designerModel.DesignerState);
        designSurface.AddService(designerStateService);

        var windowIdService = new JetWindowIdService(designerModel.ProcessWindowId);
        designSurface.AddService(windowIdService);


        var menuService = new MenuCommandService(designSurface);
        designSurface.AddService<IMenuCommandService>(menuService);

        // In headless test mode, test subclasses replace the change service and the loader;
        // everything else is the same.
        JetDesignerChangeService designerChangeService = ourIsInTest ? new TestDesignerChangeService(designSurface) : new JetDesignerChangeService(designSurface);
        designSurface.AddService<IDesignerChangeService>(designerChangeService);

        JetDesignerLoader loader = ourIsInTest ? new TestJetDesignerLoader(designSurface, designerModel.UpdateDesignerInfo) : new JetDesignerLoader(designSurface, designerModel.UpdateDesignerInfo);

        designSurface.AddService(loader);
        // While the window is shown and the surface is built, the current domain can resolve
        // assemblies known to the type resolution loader; the scope ends after loading.
        using (CurrentDomainAssemblyResolver.WithKnownAssemblies(typeResolutionService.Loader))
        {
          designerWindow.Show();
          designerWindow.BuildSurface(unit);
        }
      }
      catch (Exception e)
      {
        // Any failure while registering services or building the surface is reported and leaves
        // the designer in InternalError.
        exceptionService.ProcessException(e);
        designerModel.DesignerState.Value = ExternalDesignerState.InternalError;
      }

      designerModel.RequestUpdate.Advise(lifetime, (bool forceUpdate) =>
      {
        // Force chooses ForceFlush over Flush; both act on the designer form.
        if (forceUpdate)
          designerWindow.DesignerForm.ForceFlush();
        else
          designerWindow.DesignerForm.Flush();
      });

      designerModel.ReloadSurface.Advise(lifetime, (string bytes) =>
      {
        // A payload that does not parse into a compile unit is ignored without reporting anything.
        var reloadedUnit = bytes.TryGetCompileUnit();
        if (reloadedUnit != null)
          designerWindow.ReloadSurface(reloadedUnit);
      });

      // Throws with this message if the surface does not provide a change service.
      var changeService = designSurface.GetService<IComponentChangeService>().NotNull("changeService != null");
      changeService.ComponentAdded += (sender, args) =>
      {
        designerModel.DesignerState.Value = ExternalDesignerState.ModifiedAwaitingReload;
      };

      changeService.ComponentRename += (sender, args) =>
      {
        designerModel.DesignerState.Value = ExternalDesignerState.ModifiedAwaitingReload;
      };

      changeService.ComponentChanged += (sender, args) =>
      {
        // A change is ignored only when both values are null and the component's exact type is
        // JetPropertyGrid (subclasses do not match); every other change marks the designer
        // modified.
        if (!(args.NewValue == null && args.OldValue == null && args.Component.GetType() == typeof(JetPropertyGrid)))
          designerModel.DesignerState.Value = ExternalDesignerState.ModifiedAwaitingReload;
      };

      changeService.ComponentRemoved += (sender, args) =>
      {
        designerModel.DesignerState.Value = ExternalDesignerState.ModifiedAwaitingReload;
      };

      // Ending the designer lifetime closes its window.
      lifetime.OnTermination(() => designerWindow.Close());
    }

    /// <summary>
    /// Registered on the manager, so every design surface sees these services; the project resource
    /// service is created inside the assembly-resolver scope of the type resolution loader.
    /// </summary>
    private void FillCommonServices([NotNull] WinFormsDesignerEnvironmentModel environmentModel, [NotNull] WinFormsProcessModel processModel,
      [NotNull] DesignSurfaceManager surfaceManager)
    {
      surfaceManager.AddService<IScheduler>(myScheduler);
      surfaceManager.AddService(mySurfaceManager);

      var typeResolutionService = new JetTypeResolutionService(environmentModel.AssembliesPaths.Select(file => file.ToFileSystemPath()), processModel.ReferenceAssembly, Logger);

      surfaceManager.AddService(typeResolutionService);

      using (CurrentDomainAssemblyResolver.WithKnownAssemblies(typeResolutionService.Loader))
      {
        var jetProjectResourceService = new JetProjectResourceService(environmentModel.ProjectResources, environmentModel.ProjectFolderPath.Path, processModel.AddProjectResourceItem);
        surfaceManager.AddService(jetProjectResourceService);
      }

      var typeDiscoveryService = new JetTypeDiscoveryService(typeResolutionService);
      surfaceManager.AddService<ITypeDiscoveryService>(typeDiscoveryService);

      // Mono's ToolboxService constructor throws NotImplementedException: there the designer has no toolbox service
      var toolboxService = new JetToolboxService(surfaceManager);
      surfaceManager.AddService<IToolboxService>(toolboxService);
    }


    private static void SubscribesOnTestModel(Lifetime lifetime, [NotNull] DesignerModel designerModel, [NotNull] JetDesignSurface designSurface)
    {
      // Any non-empty value turns on test mode and the test-only handlers below; unset or empty
      // leaves this designer untouched.
      var headlessMode = Environment.GetEnvironmentVariable("WINFORMS_DESIGNER_HEADLESS_MODE");
      if (StringUtil.IsNullOrEmpty(headlessMode)) return;
      ourIsInTest = true;

      var testDesignerModel = designerModel.GetTestWinFormsDesignModel();

      TestEventsHandler.RegisterGeneratorHandler(lifetime, testDesignerModel.ForceGenerateEventHandler, designSurface, designerModel.ErrorMessage);
      TestEventsHandler.RegisterAddItemHandler(lifetime, testDesignerModel.ForceAddElementToSurface, designSurface, designerModel.ErrorMessage, designerModel.RequestUpdate);
      TestEventsHandler.RegisterGlobalResourceHandler(lifetime, designSurface, testDesignerModel.ForceGenerateGlobalResource, designerModel.ErrorMessage);
    }

    protected override void Run(Lifetime lifetime, [NotNull] WinFormsApplication dispatcher)
    {
      // Registered before dispatcher.Run, so ending the lifetime exits the Windows Forms message
      // loop on this thread.
      lifetime.OnTermination(System.Windows.Forms.Application.ExitThread);
      dispatcher.Run();
    }

    protected override void OnDispatcherStarted(Lifetime lifetime, [NotNull] WinFormsProcessModel protocolModel)
    {
      Logger.Verbose("Firing 'Initialized' event");
      // Tells the other side of the protocol that the dispatcher is running.
      protocolModel.ProcessInitialized.Fire();
    }

    [NotNull]
    protected override WinFormsApplication InitDispatcher(Lifetime lifetime, ILogger logger)
    {
      // Kept so FillCommonServices can register it as the IScheduler.
      myScheduler = new WinFormsApplication();
      return myScheduler;
    }

    [NotNull]
    private WinFormsDesignerWindow CreateRootForm(Lifetime lifetime, IViewableProperty<bool> designerModelFocused, IViewableProperty<long> designerModelRootWindowId)
    {
      // Unset or empty embeds the designer: a zero-size window at (-2000,-2000), left out of the
      // taskbar; Manual start position makes that location take effect. Any other value gives a
      // visible 1000 by 1000 window in the taskbar.
      var isUnembedded = Environment.GetEnvironmentVariable("WINFORMS_DESIGNER_UNEMBEDDING_MODE");
      return isUnembedded.IsNullOrEmpty()
          ? new WinFormsDesignerWindow(lifetime, mySurfaceManager, designerModelFocused, designerModelRootWindowId)
          {
            Text = "WinFormsDesigner",
            Height = 0,
            Width = 0,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-2000, -2000),
            DesktopLocation = new Point(-2000, -2000)
          }
          : new WinFormsDesignerWindow(lifetime, mySurfaceManager, designerModelFocused, designerModelRootWindowId)
          {
            Text = "WinFormsDesigner",
            Height = 1000,
            Width = 1000,
            ShowInTaskbar = true,
          };
    }
  }
}
