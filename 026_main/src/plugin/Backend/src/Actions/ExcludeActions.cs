/*
 * Holds a pair of callbacks, set once at construction, that exclude or re-include an issue by its
 * id.
 */
using System;
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Actions
{
  public class ExcludeActions
  {
    public Action<IssueId> ExcludeAction { get; }

    public Action<IssueId> IncludeAction { get; }

    public ExcludeActions(Action<IssueId> excludeAction, Action<IssueId> includeAction)
    {
      ExcludeAction = excludeAction;
      IncludeAction = includeAction;
    }
  }
}
