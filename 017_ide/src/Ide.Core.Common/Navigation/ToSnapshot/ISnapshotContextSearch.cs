/*
 * Contract for a context search that can also be run directly against a data context.
 */
using JetBrains.Application.DataContext;
using JetBrains.ReSharper.Feature.Services.Navigation;

namespace JetBrains.DotTrace.Ide.Core.Common.Navigation.ToSnapshot
{
  public interface ISnapshotContextSearch : IContextSearch
  {
    void Execute(IDataContext context);
  }
}
