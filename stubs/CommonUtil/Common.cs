// Stand-in for the dotTrace common library's helpers (JetBrains.Common.Util): a read-only list, an optional value, a
// binary heap, a lifetime kept for one operation, the short names of a CLR type name, an exception as text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Lifetimes;

namespace JetBrains.Common.Util.Exceptions
{
  /// <summary>An exception as text: its message, and the whole of it (type, stack, inner exceptions).</summary>
  public sealed class ExceptionText
  {
    public ExceptionText(Exception exception)
    {
      Message = exception.Message;
      FullText = exception.ToString();
    }

    public string Message { get; }
    public string FullText { get; }
  }
}

namespace JetBrains.Common.Util
{
  /// <summary>A lifetime made for one operation and ended when it is disposed.</summary>
  public sealed class TransientLifetime : IDisposable
  {
    private readonly LifetimeDefinition myDefinition;

    public TransientLifetime(string id) { myDefinition = new LifetimeDefinition(Lifetime.Eternal, id); }
    public TransientLifetime(Lifetime parent) { myDefinition = new LifetimeDefinition(parent); }

    public Lifetime Lifetime => myDefinition.Lifetime;
    public Lifetime Instance => myDefinition.Lifetime;

    public static implicit operator Lifetime(TransientLifetime transient) => transient.Lifetime;

    public void Dispose() => myDefinition.Terminate();
  }

  public static class Are
  {
    public static bool AllNotNull(params object[] values) => values.All(value => value != null);
  }

  public static class CollectionsEx
  {
    public static IReadOnlyList<T> ToReadonlyList<T>(this IEnumerable<T> items) => items.ToList();
  }

  public readonly struct Maybe<T>
  {
    private readonly T myValue;

    public Maybe(T value)
    {
      myValue = value;
      HasValue = true;
    }

    public static readonly Maybe<T> Nothing = default;

    public bool HasValue { get; }
    public T Value => HasValue ? myValue : throw new InvalidOperationException("Nothing has no value");

    public static implicit operator Maybe<T>(T value) => new Maybe<T>(value);
  }

  /// <summary>A heap whose top, which Pop takes, is its greatest item by the comparison.</summary>
  public class BinaryHeap<T> : IEnumerable<T>
  {
    private readonly List<T> myItems = new List<T>();
    private readonly Comparison<T> myComparison;

    public BinaryHeap(Comparison<T> comparison) { myComparison = comparison; }

    public int Count => myItems.Count;

    public void Push(T item)
    {
      myItems.Add(item);
      for (var i = myItems.Count - 1; i > 0 && Greater(i, (i - 1) / 2); i = (i - 1) / 2) Swap(i, (i - 1) / 2);
    }

    public T Pop()
    {
      var top = myItems[0];
      myItems[0] = myItems[myItems.Count - 1];
      myItems.RemoveAt(myItems.Count - 1);
      for (var i = 0;;)
      {
        var greatest = i;
        foreach (var child in new[] { 2 * i + 1, 2 * i + 2 })
          if (child < myItems.Count && Greater(child, greatest)) greatest = child;
        if (greatest == i) return top;
        Swap(i, greatest);
        i = greatest;
      }
    }

    private bool Greater(int i, int j) => myComparison(myItems[i], myItems[j]) > 0;

    private void Swap(int i, int j)
    {
      var item = myItems[i];
      myItems[i] = myItems[j];
      myItems[j] = item;
    }

    public IEnumerator<T> GetEnumerator() => myItems.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }
}

namespace JetBrains.Common.Util.Metadata
{
  public class CLRTypeName
  {
    /// <param name="typeName">Namespace.Outer+Inner</param>
    public CLRTypeName(string typeName)
    {
      var types = typeName.Split('+');
      types[0] = types[0].Substring(types[0].LastIndexOf('.') + 1);
      Types = types;
    }

    /// <summary>The names of the type and those it is nested in, outermost first, without the namespace.</summary>
    public IEnumerable<string> Types { get; }
  }
}

namespace JetBrains.Common.Util
{
  /// <summary>Things to close together, once.</summary>
  public sealed class ClosableList
  {
    private readonly List<Action> myActions = new List<Action>();

    public void Add(Action close)
    {
      lock (myActions) myActions.Add(close);
    }

    public void Close()
    {
      Action[] actions;
      lock (myActions)
      {
        actions = myActions.ToArray();
        myActions.Clear();
      }
      foreach (var action in actions) action();
    }
  }

  /// <summary>An operation running in the background.</summary>
  public interface IAsyncOperation
  {
    string Name { get; }
  }

  /// <summary>Shows the progress of operations in the foreground (a run manager window).</summary>
  public interface IForegroundProgressPresenter
  {
    void ShowOperationProgress(IAsyncOperation asyncOperation);
    void InjectProgressIndicator(JetBrains.Lifetimes.Lifetime lifetime, JetBrains.Application.Progress.IProgressIndicator progress);
  }

  public static class HumanReadableTimePresenter
  {
    /// <summary>A UTC time in local time: "Today 14:05", "Yesterday 09:30", else the date and time.</summary>
    public static string ConvertUtcToHumanReadableDateAndTime(this DateTime utc)
    {
      var local = utc.ToLocalTime();
      var day = local.Date == DateTime.Today ? "Today" : local.Date == DateTime.Today.AddDays(-1) ? "Yesterday" : local.ToString("yyyy-MM-dd");
      return day + " " + local.ToString("HH:mm");
    }
  }

  public static class TimeUnitsEx
  {
    public static double MsToSec(this int milliseconds) => milliseconds / 1000.0;
    public static TimeSpan Min(this int minutes) => TimeSpan.FromMinutes(minutes);
    public static long ToMs(this TimeSpan time) => (long) time.TotalMilliseconds;
  }
}

namespace JetBrains.Common.Util
{
  using JetBrains.Application.Threading;

  /// <summary>Changes to a collection, grouped: they are made together when the grouping event lets them out (on the main
  /// thread), and then the action after them runs.</summary>
  public sealed class GroupingEventForCollection<T>
  {
    private readonly List<Action<IList<T>>> myPending = new List<Action<IList<T>>>();
    private readonly GroupingEvent myEvent;

    public GroupingEventForCollection(Lifetime lifetime, Func<Lifetime, GroupingEvent> createEvent)
    {
      myEvent = createEvent(lifetime);
      myEvent.Outgoing.Advise(lifetime, _ => Flush());
    }

    public IList<T> TargetCollection { get; set; }
    public Action AfterOutgoingEvent { get; set; }

    public void EnqueueAdd(T item) => Enqueue(items => items.Add(item));

    public void EnqueueRemoveAll(Predicate<T> match) => Enqueue(items =>
    {
      for (var i = items.Count - 1; i >= 0; i--)
        if (match(items[i])) items.RemoveAt(i);
    });

    private void Enqueue(Action<IList<T>> change)
    {
      lock (myPending) myPending.Add(change);
      myEvent.FireIncoming();
    }

    private void Flush()
    {
      Action<IList<T>>[] changes;
      lock (myPending)
      {
        changes = myPending.ToArray();
        myPending.Clear();
      }
      foreach (var change in changes) change(TargetCollection);
      AfterOutgoingEvent?.Invoke();
    }
  }
}

namespace JetBrains.Common.Util.Shell.Remoting.ShellComponents
{
  using JetBrains.Application.Settings;
  using JetBrains.Common.Util.DataPipes;

  [SettingsKey(typeof(JetBrains.Application.Settings.WellKnownRootKeys.EnvironmentSettings), "dotTrace's external storage")]
  public class ExternalStorageSettings
  {
    [SettingsEntry(true, "Keep snapshots' data in the external storage process")]
    public bool UseExternalStorage;
  }

  /// <summary>Whether snapshots' data is kept in the external storage process, by the setting.</summary>
  public class UseExternalStorageSettingComponent
  {
    public UseExternalStorageSettingComponent(Lifetime lifetime, ISettingsStore settingsStore)
    {
      var settings = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      UseExternalStorage = settings.GetValueProperty(lifetime, (ExternalStorageSettings key) => key.UseExternalStorage).ToDataProvider().ToSink(lifetime);
    }

    public IDataSink<bool> UseExternalStorage { get; protected set; }
  }
}
