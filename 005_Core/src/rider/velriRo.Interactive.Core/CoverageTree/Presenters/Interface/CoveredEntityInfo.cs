/*
 * Maps a coverage tree node to a description of what it covers: a kind label, an optional short
 * name, and whether the label is plural. The conversion checks the node kind in a fixed order and
 * yields null for nodes without a kind or with an unrecognised kind.
 */
using JetBrains.Annotations;
using JetBrains.velriRo.Shared.CoverageTree;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;


namespace JetBrains.velriRo.Interactive.Core.CoverageTree.Presenters.Interface
{
  public class CoveredEntityInfo
  {
    public CoveredEntityInfo(string kind, string? name = null, bool isPlural = false)
    {
      Kind = kind;
      Name = name;
      IsPlural = isPlural;
    }

    public string Kind { get; }

    [CanBeNull]
    public string? Name { get; }

    /// <summary>
    /// True for the property and event kinds, whose label refers to several accessors.
    /// </summary>
    public bool IsPlural { get; }
  }


  public static class CoveredEntityInfoConstructor
  {
    /// <summary>
    /// Function kinds are tested first, so any function kind becomes "Method" before the specific
    /// kind comparisons run.
    /// </summary>
    [CanBeNull]
    public static CoveredEntityInfo? ToCoveredEntityInfo(this NodeInfo coverageNodeInfo)
    {
      if (coverageNodeInfo.Kind == null)
        return null;

      if (coverageNodeInfo.Kind.IsFunction)
      {
        // Own-coverage and anonymous-method nodes get no name, leaving Name null.
        var shortName = coverageNodeInfo.Kind == CoverageNodeKind.OwnCoverage || coverageNodeInfo.Kind == CoverageNodeKind.AnonymousMethod
          ? null
          : coverageNodeInfo.ShortPresentableName;

        return new CoveredEntityInfo("Method", shortName);
      }

      if (coverageNodeInfo.Kind == CoverageNodeKind.Type)
        return new CoveredEntityInfo("Class", coverageNodeInfo.ShortPresentableName);

      if (coverageNodeInfo.Kind == CoverageNodeKind.Property)
        return new CoveredEntityInfo("Accessors of property", coverageNodeInfo.ShortPresentableName, true);

      if (coverageNodeInfo.Kind == CoverageNodeKind.Event)
        return new CoveredEntityInfo("Accessors of event", coverageNodeInfo.ShortPresentableName, true);

      if (coverageNodeInfo.Kind == CoverageNodeKind.Namespace)
        return new CoveredEntityInfo("Namespace", coverageNodeInfo.ShortPresentableName);

      if (coverageNodeInfo.Kind == CoverageNodeKind.Assembly)
        return new CoveredEntityInfo("Assembly", coverageNodeInfo.ShortPresentableName);

      if (coverageNodeInfo.Kind == SolutionBasedCoverageNodeKind.Project)
        return new CoveredEntityInfo("Project", coverageNodeInfo.ShortPresentableName);

      if (coverageNodeInfo.Kind == SolutionBasedCoverageNodeKind.SolutionFolder)
        return new CoveredEntityInfo("Solution folder", coverageNodeInfo.ShortPresentableName);

      return null;
    }
  }
}
