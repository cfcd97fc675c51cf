/*
 * Immutable view model for one reported allocation issue. It holds the identifiers and the stack
 * trace, plus display strings that are computed once in the constructor. Action handlers read it
 * from the data context through DpaDataConstants.IssueNode to build menu text, summaries and
 * navigation targets.
 */
using System;
using DPA.Plugin.Implementation.Util;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;

namespace DPA.Plugin.Actions
{
  public class IssueNode
  {
    public IssueType IssueType { [UsedImplicitly] get; }
    public IssueId IssueId { [UsedImplicitly] get; }
    public long TotalAmount { [UsedImplicitly] get; }
    [NotNull] public string AllocatedTypeName { [UsedImplicitly] get; }
    [NotNull] public StackTrace StackTrace { [UsedImplicitly] get; }

    public IssueNode(
      IssueType issueType,
      IssueId issueId,
      [NotNull] StackTrace stackTrace,
      long allocationsTotalAmount,
      [NotNull] string allocatedTypeFqn,
      [NotNull] MethodNameParts methodNameParts,
      long totalAmount,
      bool? issueIsExcluded,
      Module module,
      SessionInfo info)
    {
      IssueType = issueType;
      IssueId = issueId;
      // allocatedTypeFqn, methodNameParts and stackTrace throw ArgumentNullException when null.
      AllocatedTypeFqn = allocatedTypeFqn ?? throw new ArgumentNullException(nameof(allocatedTypeFqn));
      MethodNameParts = methodNameParts ?? throw new ArgumentNullException(nameof(methodNameParts));
      IssueIsExcluded = issueIsExcluded;
      Module = module;
      Info = info;
      // The converter gets false here, while IssueEx's summary passes true for the same FQN.
      AllocatedTypeName = Util.IssueTypeNameConverter.Convert(allocatedTypeFqn, false);
      StackTrace = stackTrace ?? throw new ArgumentNullException(nameof(stackTrace));
      // TotalAmount is taken from allocationsTotalAmount. The separate totalAmount argument only
      // feeds the Payload text through SizeConverter.ConvertToMB.
      TotalAmount = allocationsTotalAmount;
      PresentableIssueType = IssueTypeEx.Present(issueType);
      Payload = SizeConverter.ConvertToMB(totalAmount);
    }

    [NotNull] public string AllocatedTypeFqn { [UsedImplicitly] get; }
    [NotNull] public MethodNameParts MethodNameParts { [UsedImplicitly] get; }
    public bool? IssueIsExcluded { [UsedImplicitly] get; }
    [NotNull] public Module Module { [UsedImplicitly] get; }
    [NotNull] public SessionInfo Info { [UsedImplicitly] get; }
    [NotNull] public string PresentableIssueType { [UsedImplicitly] get; }
    [NotNull] public string Payload { [UsedImplicitly] get; }
  }
}
