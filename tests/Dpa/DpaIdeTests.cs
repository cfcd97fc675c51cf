using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DPA.Plugin.Implementation;
using DPA.Plugin.Model;
using DPA.Plugin.Settings;
using DPA.Plugin.SolutionComponents;
using JetBrains.Application.Settings;
using JetBrains.Application.UI.Components;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.DPA.Ide.Core.Options;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Options;
using JetBrains.Platform.RdFramework.Actions.Backend;
using JetBrains.Application.Components;
using System.Collections.Generic;
using JetBrains.Lifetimes;
using JetBrains.Rd.Base;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharper.Feature.Services.Navigation;
using JetBrains.ReSharper.Feature.Services.QuickFixes;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.TextControl;
using JetBrains.TextControl.DocumentMarkup;
using Xunit;

namespace Tests.Dpa
{
  // the tests that run DPA sessions run one at a time: a session's stream (jb.dpa.*.mms in the temporary folder) is
  // then known by the test that began it
  [Collection("DPA sessions")]
  public class DpaIdeTests
  {
    [Fact]
    public async Task StartsWithTheSolutionShowsItsActiveConfigurationAndStopsWhenTurnedOff()
    {
      using var folder = new TestSolution();
      using var ide = new DpaIde(folder);

      // Sent while the solution opens, before the configuration is loaded, so it is looked up in
      // what was received rather than awaited.
      Assert.Contains("SolutionModel.solution.dpaModel.statusBarState = StatusBarState (\"Dynamic Program Analysis is ready\", 0 issues, [DpaCoreThemedIcons.DpaOff])", ide.Received);
      await ide.WhenStatus("Dynamic Program Analysis: 0 issues found");
      ide.Frontend.SetEnabled.Fire(false);

      await ide.WhenStatus("Dynamic Program Analysis is disabled");
      Assert.False(ide.Frontend.Enabled.Value);
      // Turning DPA off is stored application-wide, not per solution.
      Assert.False(ide.Host.Shell.GetComponent<ISettingsStore>().BindToContextTransient(ContextRange.ApplicationWide).GetValue((DpaSettings key) => key.IsEnabled));
    }

    [Fact]
    public async Task RunMonitorAttachesDetachesAndPreparesRunsThroughTheSessionsController()
    {
      using var folder = new TestSolution();
      using var ide = new DpaIde(folder);
      await ide.WhenStatus("Dynamic Program Analysis: 0 issues found");

      var debugged = await ide.Frontend.PrepareForRun.Start(new PrepareForRunArgs(DpaIde.Configuration, true, DpaSampleProgram.Path)).AsTask();
      // With this flag set, preparing is refused; without it (at the end of the test) it succeeds.
      Assert.Equal(PreparationResult.DebuggingDisabled, debugged.Result);

      ide.Frontend.IsToolWindowVisible.Value = true;
      var program = DpaSampleProgram.Start(DpaSampleProgram.Path, new[] { "wait" });
      // Stream files already present are left out, so only the ones this attach adds are counted.
      var streams = Directory.GetFiles(Path.GetTempPath(), "jb.dpa.*.mms");
      var attached = await ide.Frontend.Attach.Start(new AttachArgs(DpaIde.Configuration, false, false, DpaSampleProgram.Path, DpaSampleProgram.ReadPid(program))).AsTask();
      Assert.Equal(PreparationResult.Success, attached.Result);
      // the session's stream and that of the child processes' watch, which lasts while the program runs
      streams = Directory.GetFiles(Path.GetTempPath(), "jb.dpa.*.mms").Except(streams).ToArray();
      Assert.Equal(2, streams.Length);
      await ide.WhenStatus("Dynamic Program Analysis is in progress");
      ide.Frontend.DetachSession.Fire(new DetachSessionArgs(DpaIde.Configuration, attached.SessionId));
      // Detaching removes only the session's stream; the watch's stays while the program runs.
      Assert.True(SpinWait.SpinUntil(() => streams.Count(File.Exists) == 1, TimeSpan.FromMinutes(2)), "the detached session goes on");
      program.StandardInput.WriteLine();
      await program.WaitForExitAsync();
      await ide.WhenStatus("Dynamic Program Analysis: 0 issues found");
      // The program allocated only after the detach, so the grid has no rows.
      Assert.Empty(ide.Backend.IssuesTab.Value.Descendants<BeTreeGrid>().Single().Rows);

      var run = await ide.Frontend.PrepareForRun.Start(new PrepareForRunArgs(DpaIde.Configuration, false, DpaSampleProgram.Path)).AsTask();
      Assert.Equal(PreparationResult.Success, run.Result);
      // The owner of the prepared run is this test process.
      Assert.Equal(Environment.ProcessId, run.OwnerPid);
    }

    /// <summary>The tool window's issues grid, once the issue that the code does not suppress is shown.</summary>
    private static async Task<BeTreeGrid> OpenToolWindow(DpaIde ide)
    {
      // Of the two stored issues, the code suppresses the closure, so one is found.
      await ide.WhenStatus("Dynamic Program Analysis: 1 issue found");
      ide.Frontend.IsToolWindowVisible.Value = true;
      return ide.Backend.IssuesTab.Value.Descendants<BeTreeGrid>().Single();
    }

    [Fact]
    public async Task ToolWindowListsTheIssuesItsSearchLetsThroughAndSetsTheThresholds()
    {
      using var folder = DpaIde.WithIssues(out _);
      using var ide = new DpaIde(folder);
      var grid = await OpenToolWindow(ide);

      Assert.Contains("Program.AllocateLarge", ide.Frontend.IssuesTab.Value.PrintToString());
      Assert.Equal("Large Object Heap", ((DPA.Plugin.Actions.IssueNode) grid.Rows.Single().Item).PresentableIssueType);
      var search = ide.Backend.IssuesTab.Value.Descendants<BeTextBox>().Single();
      search.Text.Value = "Closure";
      // The closure is suppressed in code, so even a search for it lists nothing.
      Assert.Empty(grid.Rows);
      Assert.Equal("No matching issues found.", grid.EmptyText.Value.Text.ToString());
      // Matches AllocateLarge by the starts of its words.
      search.Text.Value = "AlLa";
      Assert.Single(grid.Rows);

      var loh = ide.Backend.ThresholdsTab.Value.Descendants<BeLabeledControl>().Single(control => control.Description == "Large Object Heap (MB)");
      // The default is 50 MB and the issue is 60 MB, so 70 hides it. The spinner is in MB; the
      // setting is in bytes (70L << 20 = 73,400,320).
      Assert.Equal(50, ((BeSpinner) loh.Control).Value.Value);
      ((BeSpinner) loh.Control).Value.Value = 70;
      await DpaSolution.WhenValue(ide.Solution.GetComponent<ThresholdSettings>().DataProvider, thresholds => thresholds[IssueType.Loh] == 70L << 20);
      await ide.WhenStatus("Dynamic Program Analysis: 0 issues found");
    }

    [Fact]
    public void FilteringPageAddsAndEditsAnExcludeFilterInTheSettings()
    {
      using var folder = new TestSolution();
      using var ide = new DpaIde(folder);
      using var dialog = new LifetimeDefinition();
      var page = ide.Host.BuildOptionsPage(dialog.Lifetime, IdeDpaFilteringOptionsPage.PageId);
      // The exclude list is the last string list on the page.
      var exclude = page.Controls.SelectMany(control => control.Descendants<CheckedStringList>()).Last();
      var dialogs = ide.Host.Shell.GetComponent<DialogHost>().Dialog;
      string[] ExcludeFilters() => page.OptionsSettingsSmartContext.StoreOptionsTransactionContext
        .EnumIndexedValues(page.OptionsSettingsSmartContext.StoreOptionsTransactionContext.Schema.GetIndexedEntry(DpaSettings.ExcludeFiltersExpr)).Keys.Cast<string>().ToArray();

      exclude.AddButton.Click();
      var boxes = dialogs.Value.Descendants<BeTextBox>().ToList();
      boxes[1].Text.Value = "Allocations.dll";
      boxes[3].Text.Value = "AllocateLargeArrays";
      dialogs.Value.Ok();
      // The four fields are stored joined by ';', with the empty ones as '*'. That is why a mask
      // cannot hold ';'.
      Assert.Equal(new[] { "*;Allocations.dll;*;AllocateLargeArrays" }, ExcludeFilters());

      // The only filter must be selected before Edit acts on it.
      exclude.Selected.Value = exclude.Items.Single();
      exclude.EditButton.Click();
      boxes = dialogs.Value.Descendants<BeTextBox>().ToList();
      Assert.Equal("Allocations.dll", boxes[1].Text.Value);
      boxes[3].Text.Value = "AllocateClosures;";
      Assert.Equal("Mask can't contain ';' or ','", boxes[3].ValidationError.Value);
      boxes[3].Text.Value = "AllocateClosures";
      dialogs.Value.Ok();
      Assert.Equal(new[] { "*;Allocations.dll;*;AllocateClosures" }, ExcludeFilters());
    }

    [Fact]
    public async Task ActionsOnAnIssueRowCopyNavigateExcludeAndRaiseTheThreshold()
    {
      using var folder = DpaIde.WithIssues(out var file);
      using var ide = new DpaIde(folder);
      var grid = await OpenToolWindow(ide);
      // A data context with the grid's only row selected, so every action below works on that
      // issue.
      var context = ide.Host.Shell.GetComponent<RdDataContextFactory>().CreateDataContext((ComponentContainer) ide.Solution.GetComponent<IComponentContainer>(),
        new BeControlDataConstant(grid.ControlId.Value, new List<string> { grid.Rows.Single().List.Id.Value }));
      var clipboard = ide.Host.Shell.GetComponent<Clipboard>();
      var line = File.ReadAllLines(file).ToList().FindIndex(text => text.Contains("new byte")) + 1;

      Assert.Equal("F4", grid.Actions.Single(action => action.Id == "NavigateToMethod").Shortcut);
      Assert.True(ide.Host.ExecuteAction("CopySummary", context));
      // 60.0 MB is 60 × 1,048,576 = 62,914,560 bytes.
      Assert.Equal("Large Object Heap: Allocated 60.0 MB (62914560 B) of type System.Byte[] by App.Program.AllocateLarge()", clipboard.Text);
      Assert.True(ide.Host.ExecuteAction("CopySummaryWithCallStack", context));
      Assert.EndsWith($"at App.Program.AllocateLarge() in {file}:line {line} column 7" + Environment.NewLine, clipboard.Text);
      // Subscribed before the action, so the navigation cannot be missed.
      var navigated = DpaIde.When(ide.Host.Shell.GetComponent<NavigationManager>().Navigated, _ => true);
      Assert.True(ide.Host.ExecuteAction("NavigateToMethod", context));
      Assert.Equal($"{file}:{line}:7", (await navigated).ToString());

      Assert.True(ide.Host.ExecuteAction("HideSmaller", context));
      // Raised to the issue's own size: 60L << 20 = 62,914,560 bytes.
      await DpaSolution.WhenValue(ide.Solution.GetComponent<ThresholdSettings>().DataProvider, thresholds => thresholds[IssueType.Loh] == 60L << 20);
      Assert.True(ide.Host.ExecuteAction("ExcludeByModule", context));
      await ide.WhenStatus("Dynamic Program Analysis: 0 issues found");
      Assert.Contains(ide.Solution.GetComponent<FilterSettings>().Provider.ToSink(ide.Host.Shell.Lifetime).Value.Exclude, filter => filter.ModuleName == "Allocations.dll");
    }

    [Fact]
    public async Task EditorHighlightsTheActiveIssuesWhoseQuickFixesShowThemAndSuppressThem()
    {
      using var folder = DpaIde.WithIssues(out var file);
      using var ide = new DpaIde(folder);
      await ide.WhenStatus("Dynamic Program Analysis: 1 issue found");
      var document = ide.Solution.GetComponent<DocumentManager>().TryGetDocument(ide.Solution.GetAllProjects().Single().GetAllProjectFiles().Single(f => f.Location.FullPath == file));
      using var editor = new LifetimeDefinition();
      var textControl = ide.Solution.GetComponent<TextControlManager>().OpenTextControl(editor.Lifetime, document);
      // Lets the highlighting queued to the main thread run before the markup is read.
      ide.RunMainThread();

      var markup = ide.Host.Shell.GetComponent<IDocumentMarkupManager>().GetMarkupModel(document);
      // The suppressed closure gets no highlighter, so only the LOH issue has one.
      var highlighter = markup.GetHighlightersEnumerable(HighlightingService.DpaHighlightingKey).Single();
      Assert.Equal("return new byte[100000];", document.GetText(highlighter.Range));
      Assert.Equal("60.0 MB allocated, 1 issue", highlighter.TryGetTooltip(HighlighterTooltipKind.TextEditor).ToString());
      var fixes = ide.Host.Shell.GetComponent<QuickFixTable>().CreateBulbItems((IHighlighting) highlighter.UserData).ToList();

      fixes.Single(fix => fix.Text == "View memory allocation issues").BulbAction.Execute(ide.Solution, textControl);
      Assert.Contains("SolutionModel.solution.dpaModel.activateToolWindow fired True", ide.Received);
      fixes.Single(fix => fix.Text == "Suppress 'Large Object Heap' issues").BulbAction.Execute(ide.Solution, textControl);
      // The fix writes the full attribute name and the LOH code on a line of its own above the
      // method.
      Assert.Contains("[System.Diagnostics.CodeAnalysis.SuppressMessageAttribute(\"ReSharper.DPA\", \"DPA0003: Excessive memory allocations in LOH\")]\n    public static byte[] AllocateLarge()",
        document.Buffer.ToString());
      await ide.WhenStatus("Dynamic Program Analysis: 0 issues found");
      // The removal of the highlighter is queued to the main thread as well.
      ide.RunMainThread();
      Assert.Empty(markup.GetHighlightersEnumerable(HighlightingService.DpaHighlightingKey));
    }
  }
}
