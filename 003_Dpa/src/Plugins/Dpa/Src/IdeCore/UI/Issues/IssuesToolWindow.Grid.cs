/*
 * Builds the issues tab and hands it to the Rider model. The search text and three type toggles
 * feed one matcher provider. Every change to either reruns ShowIssues, and so does every add or
 * remove in the active issues; ShowIssues rebuilds the grid's collection from the current issues.
 * The sequence-point filter writes into the search text, so it reaches the grid by the same path.
 * Rows come from CreateNode, and the grid's data rules and actions work on the row's issue.
 */
using System.Collections.Generic;
using System.Linq;
using DPA.Plugin.Actions;
using DPA.Plugin.Dal.Storage.Impl;
using DPA.Plugin.Implementation;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Interfaces.Services;
using DPA.Plugin.Model;
using JetBrains.Application.UI.ActionsRevised.Loader;
using JetBrains.Application.UI.Options.OptionsDialog;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;
using JetBrains.DPA.Ide.Core.Actions;
using JetBrains.DPA.Ide.Core.BeControlsEx;
using JetBrains.DPA.Ide.Core.SolutionComponents;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.Util;

namespace JetBrains.DPA.Ide.Core.Presentation
{
  // The issues tab: the active issues of the build configuration, the largest first, that the search text and the
  // type toggles let through, in a grid whose rows give the actions their issue.
  public partial class IssuesToolWindow
  {
    public IssuesToolWindow(Lifetime lifetime, DpaModel dpaModel, ICodebaseFilterService codebaseFilterService,
      IDataProvider<ProcessingState> processingState, IReadyIssuesProvider readyIssuesProvider, FilterBySequencePoint filterBySequencePoint,
      ModifiedRangeStorage rangeStorage, IconHostBase iconHost, IdeCustomization ideCustomization, IActionDefs actionDefs,
      BeControlsDataRuleProvider dataRuleProvider, IOptionsDialogViewOwner optionsUtils, ILogger logger)
    {
      myLogger = logger;
      var searchText = new Property<string>(lifetime, "IssuesToolWindow.SearchText", "");
      var searchBox = searchText.GetBeTextBox(lifetime);
      var typeToggles = new[] {IssueType.Closure, IssueType.Loh, IssueType.TopSoh}
        .ToDictionary(type => type, type => new Property<bool>(lifetime, "IssuesToolWindow." + type, true));

      // The first matcher is made from an empty search and every toggle on, which equals the
      // properties' starting values, so the grid starts unfiltered before any change fires.
      var matchers = DataProviders.Create(Matchers.Create("", typeToggles.ToDictionary(pair => pair.Key, pair => true)));
      // A null search text is matched as an empty one.
      void UpdateMatchers() => matchers.Value = Matchers.Create(searchText.Value ?? "", typeToggles.ToDictionary(pair => pair.Key, pair => pair.Value.Value));
      searchText.Change.Advise(lifetime, _ => UpdateMatchers());
      foreach (var toggle in typeToggles.Values) toggle.Change.Advise(lifetime, _ => UpdateMatchers());
      // Only non-null applied ids are turned into a search string. Assigning that string fires the
      // search text's Change, which updates the matchers and so rebuilds the list.
      filterBySequencePoint.Applied.Change.Advise_NewNotNull(lifetime, ids => searchText.Value = Matchers.GenerateSequencePointSearchString(ids.New));

      var shownIssues = new CollectionEvents<IssueNode>(lifetime, "IssuesToolWindow.ShownIssues");
      // Each row shows, in this order, the icon of the issue type, the payload, the allocated type
      // name and the method's type and name.
      var grid = shownIssues.GetBeList(lifetime, (rowLifetime, node, properties) => new List<BeControl>
        {
          new BeIcon(GetIcon(iconHost, node.IssueType)).WithMargin(ItemMargin()), node.Payload.GetBeLabel().WithMargin(ItemMargin()),
          node.AllocatedTypeName.GetBeLabel().WithMargin(ItemMargin()), node.MethodNameParts.TypeAndName.GetBeLabel().WithMargin(ItemMargin())
        }, new TreeConfiguration())
        .WithIndefiniteProgress(lifetime, processingState.Transform(state => state == ProcessingState.Processing));
      // The data rules get a callback that focuses the search box, and the provider's
      // OutdateIssue.
      grid.RegisterDataRulesProvider(lifetime, dataRuleProvider,
        new IssuesGridDataRules(rangeStorage, () => searchBox.Focus.Fire(JetBrains.Core.Unit.Instance), readyIssuesProvider.OutdateIssue));
      // Counts the issues before matching, so BindEmptyText gets how many came in as well as the
      // matchers, apart from how many are shown.
      var incomingIssuesCount = DataProviders.Create(0);
      void ShowIssues()
      {
        var issues = codebaseFilterService.ActiveIssues.Values.ToList();
        incomingIssuesCount.Value = issues.Count;
        // The collection is cleared and refilled on every run rather than patched.
        shownIssues.Clear();
        // Matching comes before the cap, so MaxShownCount limits matching issues only. Matching
        // amounts 10, 50 and 30 are shown as 50, 30, 10.
        foreach (var issue in issues.Where(matchers.Value.Match).OrderByDescending(issue => issue.Occurrence.TotalAmount).Take(MaxShownCount))
          shownIssues.Add(CreateNode(issue));
      }
      matchers.Subscribe(lifetime, _ => ShowIssues());
      codebaseFilterService.ActiveIssues.AddRemove.Advise(lifetime, ShowIssues);

      // The first reset clears the search and turns every toggle on; the second only turns the
      // toggles on. Both go through the properties, so their Change handlers above rebuild the
      // grid.
      BindEmptyText(grid.EmptyText, lifetime, incomingIssuesCount, matchers, processingState,
        () =>
        {
          searchText.Value = "";
          foreach (var toggle in typeToggles.Values) toggle.Value = true;
        },
        () =>
        {
          foreach (var toggle in typeToggles.Values) toggle.Value = true;
        }, optionsUtils);

      // When the IDE customization gives no transformer, a default ActionModelTransformer is used.
      var transformer = ideCustomization.GetActionTransformer() ?? new ActionModelTransformer();
      grid.Actions.AddRange(transformer.TransformActions(new[]
      {
        actionDefs.GetActionDef<NavigateToMethodAction>(), actionDefs.GetActionDef<CopySummaryAction>(),
        actionDefs.GetActionDef<CopySummaryWithCallStackAction>(), actionDefs.GetActionDef<HideSmallerAction>(),
        actionDefs.GetActionDef<ExcludeByModuleAction>(), actionDefs.GetActionDef<ExcludeByProcessAction>()
      }));

      // The toolbar is one horizontal row: the search box first, then one check box per issue
      // type, each labelled by Present().
      var toolbar = BeControls.GetGrid(GridOrientation.Horizontal, new[] {searchBox.WithDescription("Search", lifetime)}
        .Concat(typeToggles.Select(pair => pair.Value.GetBeCheckBox(lifetime, pair.Key.Present()))).ToArray());
      // Assigning the model property publishes the tab, with the toolbar above the grid.
      dpaModel.IssuesTab.Value = BeControls.GetGrid(GridOrientation.Vertical, toolbar, grid);
    }

    /// <summary>
    /// The row's method comes from the first user frame, or else from the first non-null frame.
    /// With neither, First throws InvalidOperationException.
    /// </summary>
    private static IssueNode CreateNode(Issue issue)
    {
      var frame = issue.StackTrace.FirstUserFrame ?? issue.StackTrace.StackFrames.WhereNotNull().First();
      return new IssueNode(issue.Type, issue.IssueId, issue.StackTrace, issue.Occurrence.TotalAmount, issue.AllocatedTypeName,
        frame.Method.NameParts, issue.Occurrence.TotalAmount, issue.IsExcluded, frame.Method.Module, issue.Occurrence.SessionInfo);
    }
  }
}
