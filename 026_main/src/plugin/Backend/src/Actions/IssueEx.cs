/*
 * StringBuilder extensions that render an issue as text. One writes a one-line summary from the
 * IssueNode in the data context. The other lists stack frames, with each frame's source position
 * mapped through ModifiedRangeStorage. NavigateToMethodAction uses the frame listing to build its
 * navigation target.
 */
using System.Linq;
using System.Text;
using DPA.Plugin.Dal.Storage.Impl;
using DPA.Plugin.Implementation.Util;
using DPA.Plugin.Model;
using DPA.Plugin.Util;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;

namespace DPA.Plugin.Actions
{
  public static class IssueEx
  {
    public static StringBuilder AppendIssueSummary(this StringBuilder stringBuilder, IDataContext context)
    {
      var issueNode = context.GetData(DpaDataConstants.IssueNode);
      // With no issue node in the context the builder comes back unchanged, so callers can append
      // without checking first.
      if (issueNode == null)
        return stringBuilder;

      stringBuilder
      .Append(issueNode.PresentableIssueType).Append(": ")
      .Append("Allocated ").Append(issueNode.Payload).Append(" (").Append(issueNode.TotalAmount).Append(" B)")
      .Append(" of type ").Append(IssueTypeNameConverter.Convert(issueNode.AllocatedTypeFqn, true))
      .Append(" by ").Append(issueNode.MethodNameParts.Fqn);

      return stringBuilder;
    }

    public static StringBuilder AppendIssueStackFrames(
      this StringBuilder stringBuilder, [NotNull] StackFrame[] stackFrames, [CanBeNull] ModifiedRangeStorage modifiedRangeStorage, bool showNamespaces = true)
    {
      if (stackFrames == null)
        throw new System.ArgumentNullException(nameof(stackFrames));

      return stackFrames.Aggregate(stringBuilder, (builder, frame) =>
      {
        var methodNameParts = frame.Method.NameParts;
        builder.Append("at " + (showNamespaces ? methodNameParts.Fqn : methodNameParts.TypeAndNameAndSignature));

        // A frame without a source document gets only the method name and a line break. Otherwise
        // line and column come from GetActualPosition, which is passed the storage even when it is
        // null.
        if (frame.SequencePoint?.Document != null)
        {
          var (line, column) = frame.SequencePoint.GetActualPosition(modifiedRangeStorage);
          builder.AppendLine($" in {frame.SequencePoint.Document.Url}:line {line} column {column}");
        }
        else
        {
          builder.AppendLine();
        }
        return builder;
      });
    }
  }
}
