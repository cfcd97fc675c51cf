using System;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.velriRo.Workspace;
using JetBrains.Util;
using JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.velriRo.Ide.Core.Highlighting.Model.Interface;
using JetBrains.velriRo.Shared.LightContainer;
using Xunit;

namespace Tests.Coverage
{
  /// <summary>The editor's coverage markup (023) of the covered sample's code.</summary>
  public class DocumentCoverageMarkupTests
  {
    /// <summary>The document of a file of the sample, and its markup once the coverage of the snapshot shown is in.</summary>
    internal static async Task<(IDocument Document, IDocumentCoverageMarkup Markup)> MarkupOf(ISolution solution, IWorkspace workspace, string fileName, Lifetime lifetime)
    {
      // The file name must be unique across the solution's projects, or Single throws.
      var file = solution.GetAllProjects().SelectMany(p => p.GetAllProjectFiles()).Single(f => f.Location.Name == fileName);
      var document = solution.GetComponent<DocumentManager>().TryGetDocument(file);
      var markup = solution.GetComponent<IDocumentCoverageMarkupProvider>().TryGetOrCreateCoverageMarkup(document, lifetime);
      var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      // Ready only once some statement of the whole document shows covered; a file with none
      // covered would wait out the timeout.
      void CheckCoverage() { if (markup.GetCoverageOver(new TextRange(0, document.Buffer.Length)).Any(p => p.Second.CoverageDetails.IsCovered)) ready.TrySetResult(true); }
      // Subscribed before the check below, so coverage arriving in between is not missed and
      // coverage already in is still seen.
      markup.CoverageChanged.Advise(lifetime, _ => CheckCoverage());
      // the user turns the coverage highlighting on for the snapshot (it may be on, its coverage in, already)
      workspace.SnapshotContainer.Value.GetComponent<ISnapshotHighlightingState>().HighlightingEnabled.Value = true;
      CheckCoverage();
      // Throws TimeoutException after a minute.
      await ready.Task.WaitAsync(TimeSpan.FromMinutes(1));
      return (document, markup);
    }

    internal static (string Text, StatementRangeStatus Status, bool Covered)[] Statements(IDocument document, IDocumentCoverageMarkup markup)
    {
      var text = document.Buffer.ToString();
      // First is the statement's range, Second its coverage; details of any type other than
      // SimpleCoverageDetails make the cast throw.
      return markup.GetCoverageOver(new TextRange(0, text.Length))
        .Select(p => (text.Substring(p.First.StartOffset, p.First.Length), p.Second.StatementInfo.RangeStatus,
          ((SimpleCoverageDetails) p.Second.CoverageDetails).IsCovered))
        .ToArray();
    }

    [Fact]
    public async Task MarkupOfACoveredFileMarksItsCoveredAndUncoveredStatements()
    {
      using var host = new CoverageWorkspaceHost();
      host.OpenCoveredSnapshot();
      using var lifetime = new LifetimeDefinition();
      var (document, markup) = await MarkupOf(host.Solution, host.Workspace, "Calculator.cs", lifetime.Lifetime);

      var statements = Statements(document, markup);
      Assert.Contains(("return a + b;", StatementRangeStatus.Normal, true), statements);
      Assert.Contains(("return a / b;", StatementRangeStatus.Normal, true), statements);
      Assert.Contains(("return 0;", StatementRangeStatus.Normal, false), statements);
      Assert.Contains(("return \"Hello, \" + name;", StatementRangeStatus.Normal, false), statements);
      Assert.True(markup.IsSyncWithDocument());
    }
  }
}
