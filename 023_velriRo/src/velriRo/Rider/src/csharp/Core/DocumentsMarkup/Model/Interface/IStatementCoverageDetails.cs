/*
 * Defines the covered/uncovered contract. The private constructor limits SimpleCoverageDetails to
 * its two shared instances, Covered and Uncovered.
 */
namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface
{
  public interface IStatementCoverageDetails
  {
    bool IsCovered { get; }
  }

  public class SimpleCoverageDetails : IStatementCoverageDetails
  {
    public static SimpleCoverageDetails Covered = new SimpleCoverageDetails(true);
    public static SimpleCoverageDetails Uncovered = new SimpleCoverageDetails(false);

    private SimpleCoverageDetails(bool isCovered)
    {
      IsCovered = isCovered;
    }

    public bool IsCovered { get; }
  }
}
