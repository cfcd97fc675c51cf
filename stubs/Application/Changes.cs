// Stand-in for the platform's change manager: Changed2 carries the changes that providers report.
using System.Collections.Generic;
using System.Linq;
using JetBrains.Collections.Viewable;

namespace JetBrains.Application.changes
{
  public interface IChangeProvider { }

  public sealed class ChangeMap
  {
    private readonly Dictionary<IChangeProvider, object> myChanges = new Dictionary<IChangeProvider, object>();

    public ChangeMap(IChangeProvider provider, object change) { myChanges[provider] = change; }

    public T GetChange<T>(IChangeProvider provider) where T : class => myChanges.TryGetValue(provider, out var change) ? change as T : null;

    public IEnumerable<T> GetChanges<T>() where T : class => myChanges.Values.OfType<T>();
  }

  public sealed class ChangeEventArgs
  {
    public ChangeEventArgs(ChangeMap changeMap) { ChangeMap = changeMap; }

    public ChangeMap ChangeMap { get; }
  }

  [ShellComponent]
  public class ChangeManager
  {
    public ISignal<ChangeEventArgs> Changed2 { get; } = new Signal<ChangeEventArgs>();
  }
}
