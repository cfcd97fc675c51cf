// Stand-in for dotTrace's shell helpers (JetBrains.Common.Util.Shell.*, JetBrains.Common.Util.Units): the running
// standalone viewers (none here), actions told to interceptors before they run, sizes in words.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Common.Util.Shell.Viewers.InstanceManager;
using JetBrains.Util;

namespace JetBrains.Common.Util.Shell.ViewerHelpers
{
  /// <summary>Marks the IDE as the host of the viewers.</summary>
  public interface IIdeIndicator { }

  public static class RemoteInstancesManagerEx
  {
    /// <summary>Brings forward a standalone viewer that has the snapshot open.</summary>
    public static bool TryActivateExisting(RemoteInstancesManager manager, FileSystemPath snapshot, string reason) =>
      manager.OpenSnapshots.Contains(snapshot);
  }
}

namespace JetBrains.Common.Util.Shell.Viewers.InstanceManager
{
  /// <summary>The standalone viewers running, and the snapshots they have open: none here.</summary>
  [JetBrains.Application.ShellComponent]
  public class RemoteInstancesManager
  {
    public IReadOnlyCollection<FileSystemPath> OpenSnapshots { get; } = new FileSystemPath[0];
  }
}

namespace JetBrains.Common.Util.Shell.Actions
{
  public interface IActionInterceptor
  {
    int Priority { get; }
    void DoBeforeExecute(Type actionType);
  }

  /// <summary>An action whose execution the interceptors of its kind (components) are told of first, by priority.</summary>
  public abstract class InterceptableAction<TInterceptor> : IExecutableAction where TInterceptor : class, IActionInterceptor
  {
    protected abstract bool PerformUpdate(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate);
    protected abstract void PerformExecute(IDataContext context, DelegateExecute nextExecute);

    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate) => PerformUpdate(context, presentation, nextUpdate);

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var interceptors = (context as JetBrains.Application.DataContext.DataContext)?.Container?.GetComponents<TInterceptor>() ?? Enumerable.Empty<TInterceptor>();
      foreach (var interceptor in interceptors.OrderBy(i => i.Priority)) interceptor.DoBeforeExecute(GetType());
      PerformExecute(context, nextExecute);
    }
  }
}

namespace JetBrains.Common.Util.Units
{
  public static class FileSizeToStringConverter
  {
    public static string Convert(long bytes, CultureInfo culture)
    {
      string[] units = { "B", "KB", "MB", "GB", "TB" };
      var size = (double) bytes;
      var unit = 0;
      for (; size >= 1024 && unit < units.Length - 1; unit++) size /= 1024;
      return size.ToString(unit == 0 ? "0" : "0.#", culture) + " " + units[unit];
    }
  }
}

namespace JetBrains.Common.Util.Shell.Actions
{
  using JetBrains.Application.DataContext;

  public static class DefaultDataRules
  {
    public static IDataRule CreateDataRule<T>(DataConstant<T> constant, T value) => new DataRule<T>(constant.Name, constant, value);
  }

  public static class DataRulesEx
  {
    public static IDataRule CreateDataRule<T>(this DataConstant<T> constant, T value) => new DataRule<T>(constant.Name, constant, value);

    public static IDataRule CreateDataRule<T>(this DataConstant<T> constant, System.Func<IDataContext, T> getValue) => new DataRule<T>(constant.Name, constant, getValue);
  }
}
