// Stand-in for ReSharper's feature services of navigation (JetBrains.ReSharper.Feature.Services.Navigation...): the
// "Navigate To" providers that gather the context searches (feature parts) applicable to the caret and run them, their
// actions, the navigation to a declaration in the editor (the frontend opens the file; here it is printed and told), and
// to the place that a stack trace frame's text names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.Application.Environment;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.Controls;
using JetBrains.Application.UI.Controls.JetPopupMenu;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.ReSharper.Feature.Services.Navigation.ContextNavigation;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.DataContext;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Util;

namespace JetBrains.ReSharper.Resources.Shell
{
  [ZoneDefinition] public interface PsiFeaturesImplZone : IZone { }

  /// <summary>The shell's components, for code that has no container at hand.</summary>
  public sealed class Shell
  {
    private readonly ComponentContainer myContainer;

    private Shell(ComponentContainer container) { myContainer = container; }

    public static Shell Instance { get; private set; }

    /// <summary>Made by the IDE once its shell is up.</summary>
    public static void Start(ComponentContainer container) => Instance = new Shell(container);

    public T GetComponent<T>() where T : class => myContainer.GetComponent<T>();
  }
}

namespace JetBrains.Application
{
  /// <summary>A part of a feature, made by the feature's container when it is first asked for.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ShellFeaturePartAttribute : Attribute { }

  public interface IFeaturePartsContainer
  {
    IEnumerable<T> GetFeatureParts<T>(Func<T, bool> predicate) where T : class;
  }

  [ShellComponent]
  public class FeaturePartsContainer : IFeaturePartsContainer
  {
    private readonly Lazy<List<object>> myParts;

    public FeaturePartsContainer(ShellPartCatalogSet catalog) =>
      myParts = new Lazy<List<object>>(() => catalog.TypesWith(typeof(ShellFeaturePartAttribute)).Select(Activator.CreateInstance).ToList());

    public IEnumerable<T> GetFeatureParts<T>(Func<T, bool> predicate) where T : class => myParts.Value.OfType<T>().Where(predicate);
  }
}

namespace JetBrains.ReSharper.Feature.Services.ActionsMenu
{
  /// <summary>A provider of the workflows of a menu, in its group.</summary>
  public interface IWorkflowProvider<TWorkflow, TGroup> { }
}

namespace JetBrains.ReSharper.Feature.Services.Navigation
{
  /// <summary>A search that a "Navigate To" provider runs from the caret.</summary>
  public interface IContextSearch
  {
    bool IsAvailable(IDataContext context);
    bool IsContextApplicable(IDataContext context);
  }

  /// <summary>A place in a file of the solution.</summary>
  public sealed class ProjectFileTextRange
  {
    public ProjectFileTextRange(FileSystemPath file, int offset)
    {
      File = file;
      Offset = offset;
    }

    public ProjectFileTextRange(JetBrains.ProjectModel.IProjectFile file, JetBrains.Util.TextRange range, object textControlId)
      : this(file.Location, range.StartOffset) { }

    public FileSystemPath File { get; }
    public int Offset { get; }

    public override string ToString()
    {
      var text = System.IO.File.ReadAllText(File.FullPath).Substring(0, Offset);
      return $"{File}:{text.Count(c => c == '\n') + 1}:{Offset - text.LastIndexOf('\n')}";
    }
  }

  public enum TabOptions { Default, RequestForegroundActivation, ForceNewTab }

  /// <summary>How to navigate: from which window, whether the editor takes the focus.</summary>
  public sealed class NavigationOptions
  {
    private NavigationOptions(bool activate) { Activate = activate; }

    public bool Activate { get; }

    public static NavigationOptions FromWindowContext(PopupWindowContextSource source, JetBrains.UI.RichText.RichText title, bool activate = true,
      TabOptions tabOptions = TabOptions.Default) => new NavigationOptions(activate);
  }

  /// <summary>A place in a file to navigate to.</summary>
  public sealed class TextNavigationPoint
  {
    private readonly ProjectFileTextRange myRange;

    public TextNavigationPoint(ProjectFileTextRange range) { myRange = range; }

    public Task<bool> Navigate(NavigationOptions options)
    {
      Resources.Shell.Shell.Instance.GetComponent<NavigationManager>().Navigate(myRange, options.Activate);
      return Task.FromResult(true);
    }
  }

  /// <summary>The editor's navigations: the frontend opens the file at the place.</summary>
  [ShellComponent]
  public class NavigationManager
  {
    public static NavigationManager GetInstance(JetBrains.ProjectModel.ISolution solution) => solution.GetComponent<NavigationManager>();

    /// <summary>Goes to the first target (the frontend offers the others).</summary>
    /// <returns>whether there was a target</returns>
    public bool Navigate<TProvider, TTarget>(IEnumerable<TTarget> targets, NavigationOptions options) where TProvider : NavigationProviders.INavigationProvider
    {
      var first = targets.OfType<ProjectFileTextRange>().FirstOrDefault();
      if (first != null) Navigate(first, options.Activate);
      return first != null;
    }

    public Collections.Viewable.ISignal<ProjectFileTextRange> Navigated { get; } = new Collections.Viewable.Signal<ProjectFileTextRange>();

    public void Navigate(ProjectFileTextRange range, bool transferFocus)
    {
      Console.WriteLine("Navigate to " + range);
      Navigated.Fire(range);
    }
  }

  public interface IDeclaredElementNavigationService
  {
    /// <summary>Goes to the declaration of the only candidate, else offers them in a menu.</summary>
    void ExecuteCandidates(IEnumerable<IDeclaredElement> candidates, PopupWindowContextSource source, bool transferFocus);
  }

  [ShellComponent]
  public class DeclaredElementNavigationService : IDeclaredElementNavigationService
  {
    private readonly JetPopupMenus myMenus;
    private readonly NavigationManager myNavigationManager;

    public DeclaredElementNavigationService(JetPopupMenus menus, NavigationManager navigationManager)
    {
      myMenus = menus;
      myNavigationManager = navigationManager;
    }

    public void ExecuteCandidates(IEnumerable<IDeclaredElement> candidates, PopupWindowContextSource source, bool transferFocus)
    {
      var ranges = candidates.SelectMany(element => element.GetDeclarations())
        .Select(declaration => new ProjectFileTextRange(declaration.GetSourceFilePath(), declaration.GetNameOffset())).ToList();
      var menu = myMenus.Create();
      menu.Caption.Value = WindowlessControlAutomation.Create("Declarations");
      menu.ItemKeys.AddRange(ranges);
      menu.DescribeItem.Advise(item =>
      {
        item.Descriptor.Text = item.Key.ToString();
        item.Descriptor.Style = MenuItemStyle.Enabled;
      });
      menu.ItemClicked.Advise(key => myNavigationManager.Navigate((ProjectFileTextRange) key, transferFocus));
      myMenus.ShowModal(menu, JetPopupMenu.ShowWhen.AutoExecuteIfSingleEnabledItem, null);
    }
  }
}

namespace JetBrains.ReSharper.Feature.Services.Navigation.NavigationExtensions
{
  public static class NavigationExtensions
  {
    public static void Navigate(this ProjectFileTextRange range, PopupWindowContextSource source, bool transferFocus) =>
      Resources.Shell.Shell.Instance.GetComponent<NavigationManager>().Navigate(range, transferFocus);
  }
}

namespace JetBrains.ReSharper.Feature.Services.Navigation.ContextNavigation
{
  /// <summary>A "Navigate To" provider: a shell component.</summary>
  public sealed class ContextNavigationProviderAttribute : ShellComponentAttribute { }

  public enum NavigationActionGroup { Important, Blessed, Other }

  /// <summary>An item of the "Navigate To" menu: what it is called, and what it does.</summary>
  public sealed class ContextNavigation
  {
    public ContextNavigation(string title, JetBrains.UI.Icons.IconId icon, NavigationActionGroup actionGroup, Action execute, object descriptor, string actionId)
    {
      Title = title;
      ActionGroup = actionGroup;
      Execute = execute;
    }

    public string Title { get; }
    public NavigationActionGroup ActionGroup { get; }
    public Action Execute { get; }
  }

  /// <summary>A provider of the "Navigate To" menu's items for the context.</summary>
  public interface INavigateFromHereProvider
  {
    IEnumerable<ContextNavigation> CreateWorkflow(IDataContext dataContext);
  }

  /// <summary>Where a navigation shows its results.</summary>
  public interface INavigationExecutionHost { }

  public sealed class DefaultNavigationExecutionHost : INavigationExecutionHost
  {
    public static readonly DefaultNavigationExecutionHost Instance = new DefaultNavigationExecutionHost();
  }

  /// <summary>The "Navigate To | Open in" group of the menu.</summary>
  public sealed class ContextNavigateOpenInGroup { }

  public static class ContextNavigationUtil
  {
    /// <summary>The node of that kind at the caret (the selected node or one around it).</summary>
    public static T GetSelectedTreeNode<T>(IDataContext context) where T : class, ITreeNode =>
      context.GetData(PsiDataConstants.SELECTED_TREE_NODES)?.Select(node => node.GetContainingNode<T>(true)).FirstOrDefault(node => node != null);
  }

  public interface IContextNavigationProvider
  {
    bool IsAvailable(IDataContext context);
    void Execute(IDataContext context, INavigationExecutionHost host);
  }

  /// <summary>Gathers the searches of its kind that apply to the context, and runs the available ones.</summary>
  public abstract class ContextNavigationProviderBase<TSearch> : IContextNavigationProvider where TSearch : class, IContextSearch
  {
    private readonly IFeaturePartsContainer myManager;

    protected ContextNavigationProviderBase(IFeaturePartsContainer manager) { myManager = manager; }

    protected abstract NavigationActionGroup ActionGroup { get; }
    protected abstract string GetActionId(IDataContext dataContext);
    protected abstract string GetNavigationMenuTitle(IDataContext dataContext);
    protected abstract void Execute(IDataContext dataContext, IEnumerable<TSearch> searches, INavigationExecutionHost host);

    private List<TSearch> AvailableSearches(IDataContext context) =>
      myManager.GetFeatureParts<TSearch>(search => search.IsContextApplicable(context)).Where(search => search.IsAvailable(context)).ToList();

    public bool IsAvailable(IDataContext context) => AvailableSearches(context).Count > 0;

    /// <summary>The menu item's title, when the searches are available.</summary>
    public string GetMenuTitle(IDataContext context) => IsAvailable(context) ? GetNavigationMenuTitle(context) : null;

    public void Execute(IDataContext context, INavigationExecutionHost host) => Execute(context, AvailableSearches(context), host);

    /// <summary>The menu's item, when the searches are available.</summary>
    public IEnumerable<ContextNavigation> CreateWorkflow(IDataContext context)
    {
      if (IsAvailable(context))
        yield return new ContextNavigation(GetNavigationMenuTitle(context), null, ActionGroup, () => Execute(context, DefaultNavigationExecutionHost.Instance), null,
          GetActionId(context));
    }
  }

  /// <summary>The action of a provider: available when the provider's searches are.</summary>
  public abstract class ContextNavigationActionBase<TProvider> : IExecutableAction where TProvider : class
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var provider = context.TryGetComponent<TProvider>();
      return provider is IContextNavigationProvider search ? search.IsAvailable(context)
        : provider is INavigateFromHereProvider workflows && workflows.CreateWorkflow(context).Any();
    }

    /// <summary>Runs the provider's searches, or its first workflow.</summary>
    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var provider = context.GetComponent<TProvider>();
      if (provider is IContextNavigationProvider search) search.Execute(context, DefaultNavigationExecutionHost.Instance);
      else ((INavigateFromHereProvider) provider).CreateWorkflow(context).FirstOrDefault()?.Execute();
    }
  }
}

namespace JetBrains.ReSharper.Feature.Services.Navigation.FqnNavigation
{
  public enum ElementKind { Location }

  /// <summary>What to navigate to: a place written as a stack trace writes a frame ("at Ns.Type.Method() in /path/File.cs:line 12 column 5").</summary>
  public sealed class Element
  {
    public Element(ElementKind kind, string fqn)
    {
      Kind = kind;
      Fqn = fqn;
    }

    public ElementKind Kind { get; }
    public string Fqn { get; }
  }

  /// <summary>Navigates to the file and line that a frame's text names.</summary>
  [JetBrains.ProjectModel.SolutionComponent]
  public class FqnNavigator
  {
    private readonly NavigationManager myNavigationManager;

    public FqnNavigator(NavigationManager navigationManager) { myNavigationManager = navigationManager; }

    /// <returns>whether the place was found</returns>
    public bool NavigateTo(Element element)
    {
      var location = System.Text.RegularExpressions.Regex.Match(element.Fqn, @" in (.+):line (\d+)(?: column (\d+))?");
      var file = location.Success ? FileSystemPath.Parse(location.Groups[1].Value) : null;
      if (file == null || !file.ExistsFile) return false;
      var lines = System.IO.File.ReadAllText(file.FullPath).Split('\n');
      var line = Math.Min(int.Parse(location.Groups[2].Value), lines.Length) - 1;
      var column = location.Groups[3].Success ? int.Parse(location.Groups[3].Value) - 1 : 0;
      myNavigationManager.Navigate(new ProjectFileTextRange(file, lines.Take(line).Sum(text => text.Length + 1) + Math.Max(0, column)), true);
      return true;
    }
  }
}

namespace JetBrains.ReSharper.Feature.Services.Navigation.NavigationProviders
{
  /// <summary>Navigates to targets of a kind.</summary>
  public interface INavigationProvider { }

  /// <summary>Navigates to places in files.</summary>
  public interface IProjectFileTextRangeNavigationProvider : INavigationProvider { }
}
