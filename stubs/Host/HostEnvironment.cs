// Stand-in for the IDE that loads the plug-ins: it turns the zones on, creates the shell components, opens a solution
// (in the protocol too, whose frontend is bound in-process and tells the profiler what Rider's frontend tells of the
// machine) with its solution components, runs actions with a data context holding the solution, and builds options pages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Extentions;
using JetBrains.Application.UI.Options;
using JetBrains.Application.UI.Options.OptionsDialog;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.IDE.UI.Options;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.Util;
using JetBrains.Rider.Model;
using Solution = JetBrains.ProjectModel.Solution;
using SolutionModel = JetBrains.Rider.Model.SolutionModel;

namespace JetBrains.Host
{
  public sealed class HostEnvironment : IDisposable
  {
    private readonly LifetimeDefinition myLifetimeDefinition = new LifetimeDefinition();
    private readonly List<Type> myTypes;
    private readonly Action<object> myOnCreated;
    private Solution mySolution;

    /// <param name="environmentZones">the host's own zones; by default every zone of the platform stand-in</param>
    /// <param name="hostInfo">the product the host is; by default Rider, its data in the user's local application data</param>
    public HostEnvironment(IEnumerable<Assembly> pluginAssemblies, IEnumerable<Type> environmentZones = null, Action<object> onCreated = null,
      HostInfo hostInfo = null)
    {
      var assemblies = pluginAssemblies.Append(typeof(ComponentContainer).Assembly).Distinct().ToList();
      Zones = new ZoneSet(assemblies, environmentZones ?? ZoneSet.PlatformZones);
      myTypes = assemblies.SelectMany(assembly => assembly.GetTypes()).Where(type => type.IsClass && !type.IsAbstract && Zones.IsEnabled(type)).ToList();
      myOnCreated = onCreated;
      Shell = new ComponentContainer(myLifetimeDefinition.Lifetime, "Shell", null, TypesWith<ShellComponentAttribute>(), onCreated);
      Shell.Register(hostInfo ?? new HostInfo("JetBrains Rider", CompanySpecificFolderLocations.LocalAppdata / "Rider"));
      Shell.Register(new JetBrains.Application.Environment.ShellPartCatalogSet(myTypes, onCreated));
      Shell.Compose();
      JetBrains.ReSharper.Resources.Shell.Shell.Start(Shell);
    }

    /// <summary>The assemblies of the plug-ins this program was built with.</summary>
    public static Assembly[] PluginAssemblies => new[] { Assembly.Load("Plugins") };

    public ZoneSet Zones { get; }
    public ComponentContainer Shell { get; }

    public ISolution OpenSolution(string path)
    {
      CloseSolution();
      var container = new ComponentContainer(Shell.Lifetime, "Solution", Shell, TypesWith<SolutionComponentAttribute>(), myOnCreated);
      mySolution = JetBrains.ProjectModel.Solution.Open(path, container);
      container.Register(mySolution);
      var entity = Shell.GetComponent<SolutionModel>().OpenSolution(container.Lifetime, mySolution);
      // the frontend tells the profiler the OS and the runtime its run configurations run on: this machine's, the projects'
      entity.Frontend.GetDotTraceHost().OsAndRuntime.Value = new OsAndRuntime(
        PlatformUtil.IsRunningUnderWindows ? Os.Windows : PlatformUtil.RuntimePlatform == PlatformUtil.Platform.MacOsX ? Os.MacOs : Os.Linux,
        mySolution.GetAllProjects().SelectMany(project => project.TargetFrameworkIds).DefaultIfEmpty().All(framework => framework?.IsNetFramework == true)
          ? PlatformUtil.IsRunningUnderWindows ? Runtime.DotNetFramework : Runtime.Mono
          : Runtime.DotNetCore);
      // as in the IDE, the solution's components are made on the main thread: work they queue there runs after them all
      var dispatcher = Shell.GetComponent<JetBrains.Application.Threading.IShellLocks>().Dispatcher;
      dispatcher.Invoke("OpenSolution", container.Compose);
      // the solution is loaded once its load tasks, which its components queue there, have run
      dispatcher.Invoke("SolutionLoaded", () => { });
      return mySolution;
    }

    public void CloseSolution()
    {
      mySolution?.Container.Dispose();
      mySolution = null;
    }

    /// <returns>null when no action has the id, else whether its update let it execute</returns>
    /// <param name="context">what the action works on beside the solution (a focused tool window's selection)</param>
    public bool? ExecuteAction(string actionId, DataContext context = null)
    {
      var actionType = myTypes.FirstOrDefault(type => type.IsDefined(typeof(ActionAttribute), false) && typeof(IExecutableAction).IsAssignableFrom(type) && ActionAttribute.GetId(type) == actionId);
      if (actionType == null) return null;
      var action = (IExecutableAction) (mySolution?.Container ?? Shell).CreateTransient(actionType);
      context = context ?? new DataContext(mySolution?.Container ?? Shell);
      if (mySolution != null) context.Add(ProjectModelDataConstants.SOLUTION, mySolution);
      if (!action.Update(context, new ActionPresentation(), () => false)) return false;
      action.Execute(context, () => { });
      return true;
    }

    /// <summary>Builds the options page as the settings dialog does: in a settings transaction (dropped when the lifetime
    /// ends), with the page's context and its settings context.</summary>
    /// <returns>null when no options page has the id</returns>
    public BeSimpleOptionsPage BuildOptionsPage(Lifetime lifetime, string pageId)
    {
      var pageType = myTypes.FirstOrDefault(type => type.GetCustomAttribute<OptionsPageAttribute>(false)?.Id == pageId);
      if (pageType == null) return null;
      var store = Shell.GetComponent<ISettingsStore>();
      var transaction = store.CreateNestedTransaction(lifetime, "Options dialog");
      var context = new OptionsSettingsSmartContext(lifetime, transaction, ContextRange.ApplicationWide, store.BindToContextTransient(ContextRange.ApplicationWide));
      return (BeSimpleOptionsPage) (mySolution?.Container ?? Shell).CreateTransient(pageType, lifetime, new OptionsPageContext(true), context);
    }

    private IEnumerable<Type> TypesWith<TAttribute>() where TAttribute : Attribute => myTypes.Where(type => type.IsDefined(typeof(TAttribute), false));

    public void Dispose()
    {
      CloseSolution();
      myLifetimeDefinition.Terminate();
    }
  }
}
