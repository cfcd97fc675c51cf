/*
 * Declares the coverage highlighting model: whether the editor shows coverage globally and per
 * snapshot, how it is drawn, the settings that persist these choices, the unit-test details of a
 * statement's coverage, and two tooltip builders for gutter markers. The simple builder works from
 * counts of covered and uncovered statements. The unit-test builder combines the details of all
 * statements under one marker, so a single tooltip describes the whole line.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.WellKnownRootKeys;
using JetBrains.DataFlow;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting;

namespace JetBrains.velriRo.Ide.Core.Highlighting.Model.Interface
{
  /// <summary>Whether the editor shows the coverage of some snapshot.</summary>
  public interface IGlobalHighlightingState
  {
    IProperty<bool> HighlightingEnabled { get; }
  }

  /// <summary>Whether the editor shows this snapshot's coverage.</summary>
  public interface ISnapshotHighlightingState
  {
    IProperty<bool> HighlightingEnabled { get; }
  }

  /// <summary>How the editor shows coverage: markers in the gutter, the statements' background, or both.</summary>
  public enum HighlightingMode
  {
    Markers, Background, Both,
    /// <summary>
    /// The last two names are aliases with the same values as Markers and Background, so a value
    /// stored under either name reads back as the same member.
    /// </summary>
    CoverageMarkers = Markers, CoverageLines = Background
  }

  /// <summary>
  /// Nested under EnvironmentSettings. Each readonly field is read from the settings store and
  /// falls back to the default given first in its SettingsEntry attribute.
  /// </summary>
  [SettingsKey(typeof(EnvironmentSettings), "Coverage highlighting settings")]
  public class HighlightingSettings
  {
    [SettingsEntry(false, "Whether the editor shows coverage")]
    public readonly bool HighlightingEnabled;

    [SettingsEntry("", "The snapshot whose coverage the editor shows")]
    public readonly string HighlightingSourceSnapshotLocation;

    [SettingsEntry(HighlightingMode.Both, "Highlight code coverage using")]
    public readonly HighlightingMode HighlightingMode;

    [SettingsEntry(true, "Use highlighting to show unit test results")]
    public readonly bool ConsiderUnitTestResultsInHighlightingColors;

    [SettingsEntry(false, "Use shaped markers (colorblind mode)")]
    public readonly bool UseShapedMarkers;
  }
}

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting
{
  /// <summary>A statement's coverage by the unit tests run: how many tests covered it, failed, are outdated, and which.</summary>
  public interface IUnitTestsCoverageDetails : IStatementCoverageDetails
  {
    bool Outdated { get; }
    int TotalTestsCount { get; }
    int FailedTestsCount { get; }
    int OutdatedTestsCount { get; }
    IEnumerable<Pair<IUnitTestElement, IUnitTestSession>> GetCoveringTests();
  }
}

namespace JetBrains.velriRo.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.SimpleCoverage
{
  public interface ISimpleCoverageMarkerTooltipBuilder
  {
    RichTextBlock BuildTooltip(int coveredStatementsCount, int notCoveredStatementsCount, bool allStatementsAreValid);
  }

  [ShellComponent]
  public class SimpleCoverageMarkerTooltipBuilder : ISimpleCoverageMarkerTooltipBuilder
  {
    public RichTextBlock BuildTooltip(int coveredStatementsCount, int notCoveredStatementsCount, bool allStatementsAreValid)
    {
      // The uncovered count is checked first, so zero uncovered reads "Covered" even when no
      // statement was covered at all. Otherwise 3 covered and 2 not gives "Partially covered: 3 of
      // 5 statements".
      var tooltip = new RichTextBlock(notCoveredStatementsCount == 0 ? "Covered"
        : coveredStatementsCount == 0 ? "Not covered"
        : $"Partially covered: {coveredStatementsCount} of {coveredStatementsCount + notCoveredStatementsCount} statements");
      // The stale-code note is appended to the same block whenever any statement is not valid.
      if (!allStatementsAreValid) tooltip.Add("The code has changed since the coverage was collected");
      return tooltip;
    }
  }
}

namespace JetBrains.velriRo.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.UnitTesting
{
  public interface IUnitTestsCoverageMarkerTooltipBuilder
  {
    RichTextBlock BuildTooltip(IReadOnlyCollection<StatementCoverageInfo<IUnitTestsCoverageDetails>> statementsCoverageInfo);
  }

  [ShellComponent]
  public class UnitTestsCoverageMarkerTooltipBuilder : IUnitTestsCoverageMarkerTooltipBuilder
  {
    /// <summary>The tests that covered every statement of the line, and how many of them failed or are outdated.</summary>
    public RichTextBlock BuildTooltip(IReadOnlyCollection<StatementCoverageInfo<IUnitTestsCoverageDetails>> statementsCoverageInfo)
    {
      // The smallest total across statements is taken, so the count is of tests that reached every
      // statement: totals of 4 and 2 give "Covered by 2 tests". Min and Max throw on an empty
      // collection, so callers must pass at least one statement.
      var tests = statementsCoverageInfo.Min(info => info.CoverageDetails.TotalTestsCount);
      // Failed and outdated counts take the largest value per statement: failures of 1 and 3 give
      // ", 3 failed".
      var failed = statementsCoverageInfo.Max(info => info.CoverageDetails.FailedTestsCount);
      var outdated = statementsCoverageInfo.Max(info => info.CoverageDetails.OutdatedTestsCount);
      var tooltip = new RichTextBlock(tests == 0 ? "Not covered by tests" : $"Covered by {tests} test{(tests == 1 ? "" : "s")}" +
        (failed > 0 ? $", {failed} failed" : "") + (outdated > 0 ? $", {outdated} outdated" : ""));
      // The note appears if any single statement's details are outdated or its range status is
      // anything other than Normal.
      if (statementsCoverageInfo.Any(info => info.CoverageDetails.Outdated || info.StatementInfo.RangeStatus != StatementRangeStatus.Normal))
        tooltip.Add("The code has changed since the coverage was collected");
      return tooltip;
    }
  }
}
