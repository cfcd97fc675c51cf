/*
 * Pairs a StatementInfo with its coverage details. A generic subclass exposes the details with a
 * concrete type, and TryCastCoverageDetails builds that typed view or returns null when the
 * details are of another type.
 */
using JetBrains.Annotations;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface
{
  public class StatementCoverageInfo
  {
    public StatementCoverageInfo(StatementInfo statementInfo,
      [NotNull] IStatementCoverageDetails coverageDetails)
    {
      StatementInfo = statementInfo;
      CoverageDetails = coverageDetails;
    }

    public StatementInfo StatementInfo { get; }

    [NotNull]
    public IStatementCoverageDetails CoverageDetails { get; }
  }

  public class StatementCoverageInfo<TCoverageDetails> : StatementCoverageInfo
    where TCoverageDetails: IStatementCoverageDetails
  {
    public StatementCoverageInfo(StatementInfo statementInfo,
      TCoverageDetails coverageDetails) : base(statementInfo, coverageDetails)
    {
    }

    [NotNull]
    public new TCoverageDetails CoverageDetails => (TCoverageDetails) base.CoverageDetails;
  }

  public static class StatementCoverageInfoExtension
  {
    public static StatementCoverageInfo<TCoverageDetails>? TryCastCoverageDetails<TCoverageDetails>(this StatementCoverageInfo statementCoverageInfo)
      where TCoverageDetails : class, IStatementCoverageDetails
    {
      // Returns null, not an exception, when the details are a different implementation.
      if (!(statementCoverageInfo.CoverageDetails is TCoverageDetails cast))
        return null;
      return new StatementCoverageInfo<TCoverageDetails>(
        statementCoverageInfo.StatementInfo,
        cast);
    }
  }
}
