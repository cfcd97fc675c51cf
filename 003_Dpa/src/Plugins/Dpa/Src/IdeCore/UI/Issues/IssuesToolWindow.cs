/*
 * Builds parts of the issues tool window: the empty-state message of the issues list, click links,
 * pixel margins, data rules for the issues tree grid and an icon for each issue type. The empty
 * text is recomputed whenever the incoming issue count, the active matchers or the processing
 * state changes, and is pushed into a UI property for the given lifetime. Click handlers made
 * along the way are subscribed under that same lifetime.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Options.OptionsDialog;
using JetBrains.Collections.Viewable;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util.Shell.Actions;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using DPA.Plugin.Actions;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using DPA.Plugin.resources.DpaCore.ThemedIcons;
using JetBrains.Util;
using DPA.Plugin.Dal.Storage.Impl;

namespace JetBrains.DPA.Ide.Core.Presentation
{
  [UsedImplicitly]
  public partial class IssuesToolWindow
  {
    private static void BindEmptyText(IViewableProperty<BeEmptyText> emptyTextProperty, Lifetime lifetime,
      IDataProvider<int> incomingIssuesCount, IDataProvider<Matchers> matchersProvider,
      IDataProvider<ProcessingState> processingState, Action clearAllFilters, Action clearTypeFilters,
      IOptionsDialogViewOwner optionsUtils)
    {
      // Combine merges the three providers into one anonymous value, so a change in any of them
      // re-runs Transform and yields a fresh BeEmptyText.
      var transformedEmptyTextProvider =
        incomingIssuesCount.Combine(matchersProvider, processingState,
          (incoming, matchers, state) => new {incoming, matchers, state}).Transform(value =>
        {
          // The checks run in priority order: processing first, then no incoming issues at all,
          // then both type and sequence-point filters set, and otherwise the general filter
          // message.
          if (value.state == ProcessingState.Processing)
            return new BeEmptyText("Waiting for data...".ToModelRichText());

          if (value.incoming == 0)
          {
            var clickAction1 = new BeUserAction();
            // The click opens the options dialog on the page with this id and stays subscribed for
            // the whole binding lifetime.
            clickAction1.Click.Advise(lifetime, () =>
              optionsUtils.Show(new OptionsDialogParameters {Page = "RiderDpaPageId"}));

            var hint = new RichTextModel(
              new List<RichStringModel>
              {
                new RichStringModel("To detect issues, run your solution. To enable analysis during debugging, go to "),
                new RichStringModel("Settings", null, null, null, default(EffectStyle), FontStyle.Underline)
              });

            return new BeEmptyText("No memory allocation issues found.".ToModelRichText(),
              hint, clickActions: new List<BeUserAction> {clickAction1});
          }

          // When both matchers are set, the link clears only the type filters, so the
          // sequence-point filter stays in place.
          if (value.matchers.IssueTypeMatcher != null && value.matchers.SequencePointMatcher != null)
          {
            var clickAction3 = new BeUserAction();
            clickAction3.Click.Advise(lifetime, clearTypeFilters.Invoke);

            return new BeEmptyText("No matching issues found.".ToModelRichText(),
              "Clear type filters to view all related issues".ToModelRichText(),
              clickActions: new List<BeUserAction> {clickAction3});
          }

          var clickAction2 = new BeUserAction();
          clickAction2.Click.Advise(lifetime, clearAllFilters.Invoke);

          // For example, 12 incoming issues all hidden by filters give the hint "Clear filters to
          // view 12 issues".
          return new BeEmptyText("No matching issues found.".ToModelRichText(),
            $"Clear filters to view {value.incoming} issues".ToModelRichText(),
            clickActions: new List<BeUserAction> {clickAction2});
        });

      // BindToRd writes each transformed value into emptyTextProperty for as long as lifetime
      // lives.
      transformedEmptyTextProvider.BindToRd(lifetime, emptyTextProperty);
    }

    /// <summary>
    /// The click handler stays subscribed until lifetime ends.
    /// </summary>
    private static BeHyperLink CreateLink(string text, in Lifetime lifetime, Action action)
    {
      var link = new BeHyperLink(text);
      link.Click.Advise(lifetime, action);
      return link;
    }


    private readonly ILogger myLogger;
    private const int MaxShownCount = 250;

    /// <summary>
    /// Exposes to grid actions the modified range storage, the search-focus callback and the
    /// mark-as-fixed callback, plus one IssueNode rule per node.
    /// </summary>
    private class IssuesGridDataRules : BeTreeGridDataRuleProvider<IssueNode>
    {
      private readonly ModifiedRangeStorage myRangeStorage;
      private readonly Action myRequestFocusInSearch;
      private readonly Func<IssueId, Task> myMarkAsFixed;

      public IssuesGridDataRules(ModifiedRangeStorage rangeStorage,
        Action requestFocusInSearch,
        Func<IssueId, Task> markAsFixed)
      {
        myRangeStorage = rangeStorage;
        myRequestFocusInSearch = requestFocusInSearch;
        myMarkAsFixed = markAsFixed;
      }

      public override IEnumerable<IDataRule> GetDataRules(IEnumerable<IssueNode> nodes)
      {
        yield return DefaultDataRules.CreateDataRule(DpaDataConstants.ModifiedRangeStorage, myRangeStorage);
        yield return DefaultDataRules.CreateDataRule(DpaDataConstants
          .RequestFocusInSearch, myRequestFocusInSearch);
        yield return DefaultDataRules.CreateDataRule(DpaDataConstants.MarkAsFixed, myMarkAsFixed);

        // Null nodes are skipped, so an empty or all-null selection yields only the three shared
        // rules.
        foreach (var element in nodes)
        {
          if (element != null)
          {
            var e = element;
            yield return DefaultDataRules.CreateDataRule(DpaDataConstants.IssueNode, e);
          }
        }
      }
    }

    /// <summary>
    /// Every value is in pixels, in left, top, right, bottom order.
    /// </summary>
    internal static BeMargin PxMargin(int left, int top, int right, int bottom)
    {
      return new BeMargin(new BeMarginItem(BeMarginType.PX, left),
        new BeMarginItem(BeMarginType.PX, top), new BeMarginItem(BeMarginType.PX, right),
        new BeMarginItem(BeMarginType.PX, bottom));
    }

    internal static BeMargin ItemMargin()
    {
      // Gives 4 px of horizontal and 2 px of vertical spacing around an item.
      return PxMargin(4, 2, 4, 2);
    }

    /// <summary>
    /// Only Closure, Loh and TopSoh have icons; any other issue type throws ApplicationException.
    /// </summary>
    private IconModel GetIcon(IconHostBase iconHostBase, IssueType elementIssueType)
    {
      switch (elementIssueType)
      {
        case IssueType.Closure:
          return iconHostBase.Transform(DpaCoreThemedIcons.Closure.Id);
        case IssueType.Loh:
          return iconHostBase.Transform(DpaCoreThemedIcons.Loh.Id);
        case IssueType.TopSoh:
          return iconHostBase.Transform(DpaCoreThemedIcons.Soh.Id);
        default:
          throw new ApplicationException();
      }
    }
  }
}
