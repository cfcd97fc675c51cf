namespace JetBrains.velriRo.Ide.Core.Resources
{
  /// <summary>The icons of the coverage actions (the frontend draws them).</summary>
  public static class UnitTestingCoverageThemedIcons
  {
    public sealed class Cover { public static readonly JetBrains.UI.Icons.IconId Id = new JetBrains.UI.Icons.IconId("UnitTestingCoverage.Cover"); }
    public sealed class CoverAll { }
  }

  public static class SnapshotManagementThemedIcons
  {
    public sealed class Trash { }
  }
}
