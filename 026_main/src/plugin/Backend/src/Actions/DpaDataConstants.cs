/*
 * Typed data-context keys that let the DPA actions read the selected issue node, the
 * modified-range storage, a search-focus callback and an asynchronous mark-as-fixed callback from
 * an IDataContext.
 */
using System;
using System.Threading.Tasks;
using DPA.Plugin.Dal.Storage.Impl;
using DPA.Plugin.Model.Id;
using JetBrains.Application.DataContext;

namespace DPA.Plugin.Actions
{
  public static class DpaDataConstants
  {
    public static readonly DataConstant<IssueNode> IssueNode =
      new DataConstant<IssueNode>("DPA Issue Node");
    public static readonly DataConstant<ModifiedRangeStorage> ModifiedRangeStorage =
      new DataConstant<ModifiedRangeStorage>("DPA Modified Range Storage");
    public static readonly DataConstant<Action> RequestFocusInSearch =
      new DataConstant<Action>("DPA Request focus in search");
    /// <summary>
    /// Consumers get a function that takes an issue id and returns a task to await.
    /// </summary>
    public static readonly DataConstant<Func<IssueId, Task>> MarkAsFixed =
      new DataConstant<Func<IssueId, Task>>("DPA Mark as Fixed");
  }
}
