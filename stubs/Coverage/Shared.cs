// Stand-in for the coverage product's shared library (JetBrains.velriRo.Shared): the light component container of
// workspaces and snapshots, typed contexts, task and logging helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.Components;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.velriRo.Shared.LightContainer
{
  public interface ILightContainer
  {
    T TryGetComponent<T>() where T : class;
  }

  public static class LightContainerEx
  {
    public static T GetComponent<T>(this ILightContainer container) where T : class =>
      container.TryGetComponent<T>() ?? throw new InvalidOperationException("Component '" + typeof(T).Name + "' not found");
  }

  /// <summary>A container over the platform's one: its own components, then those of its parent.</summary>
  public sealed class LightContainer : ILightContainer
  {
    public LightContainer(ComponentContainer container) { Container = container; }

    public ComponentContainer Container { get; }

    public T TryGetComponent<T>() where T : class => (T) Container.TryResolve(typeof(T));
  }
}

namespace JetBrains.velriRo.Shared.TypedContext
{
  /// <summary>Values told apart by their types.</summary>
  public interface ITypedContext
  {
    T TryGetValue<T>() where T : class;
  }

  public class TypedContext : ITypedContext
  {
    private readonly List<object> myValues = new List<object>();

    public void AddValue(object value) => myValues.Add(value);

    public IEnumerable<object> Values => myValues;

    public T TryGetValue<T>() where T : class => myValues.OfType<T>().FirstOrDefault();
  }

  public static class TypedContextEx
  {
    public static bool HasValue<T>(this ITypedContext context) where T : class => context.TryGetValue<T>() != null;
  }
}

namespace JetBrains.velriRo.Shared.Logging
{
  public interface ILoggerProvider
  {
    ILogger GetLogger(string category);
  }

  public static class LoggerExtensions
  {
    /// <param name="erase">log the exceptions as warnings, not as errors</param>
    public static void LogAggregatedException(this ILogger logger, AggregateException exception, bool erase = false)
    {
      if (exception == null) return;
      foreach (var inner in exception.Flatten().InnerExceptions.Where(e => !(e is OperationCanceledException)))
        if (erase) logger.LogExceptionSilently(inner);
        else logger.Error(inner);
    }

    public static void LogExceptionSilently(this ILogger logger, Exception exception) => logger.Warn(exception, exception.Message);
  }
}

namespace JetBrains.velriRo.Shared.Tasks
{
  using JetBrains.velriRo.Shared.Logging;

  public static class TaskExtensions
  {
    /// <summary>Runs the function after the task; when the task fails, the result fails with it.</summary>
    public static Task<T> ContinueWithExceptionPropagation<T>(this Task task, Func<T> next, System.Threading.CancellationToken cancellationToken, TaskScheduler scheduler) =>
      task.ContinueWith(t =>
      {
        t.GetAwaiter().GetResult();
        return next();
      }, cancellationToken, TaskContinuationOptions.None, scheduler);

    public static Task<T> ContinueWithExceptionPropagation<TSource, T>(this Task<TSource> task, Func<TSource, T> next, System.Threading.CancellationToken cancellationToken, TaskScheduler scheduler) =>
      task.ContinueWith(t => next(t.GetAwaiter().GetResult()), cancellationToken, TaskContinuationOptions.None, scheduler);

    public static Task ContinueWithExceptionPropagation<TSource>(this Task<TSource> task, Action<TSource> next, System.Threading.CancellationToken cancellationToken, TaskScheduler scheduler) =>
      task.ContinueWith(t => next(t.GetAwaiter().GetResult()), cancellationToken, TaskContinuationOptions.None, scheduler);

    public static void OnSuccess(this Task task, Action<Task> action) => task.ContinueWith(action, TaskContinuationOptions.OnlyOnRanToCompletion);

    public static void OnFaulted(this Task task, Action<Task> action) => task.ContinueWith(action, TaskContinuationOptions.OnlyOnFaulted);

    public static void LogOnFaulted(this Task task, ILogger logger, bool erase = false) =>
      task.ContinueWith(t => logger.LogAggregatedException(t.Exception, erase), TaskContinuationOptions.OnlyOnFaulted);
  }
}

namespace JetBrains.velriRo.Shared.Utils
{
  public static class ObjectEx
  {
    public static T ThrowIfNull<T>(this T value, string name) where T : class => value ?? throw new ArgumentNullException(name);
  }

  public static class TargetFrameworkPresentableNameProvider
  {
    public static string GetShortName(TargetFrameworkId id) => id.PresentableString;
  }
}

namespace JetBrains.velriRo.Shared.Resources
{
  /// <summary>The product's icons (the frontend draws them).</summary>
  public static class VelriRoProductThemedIcons
  {
    public sealed class VelriRo { public static readonly JetBrains.UI.Icons.IconId Id = new JetBrains.UI.Icons.IconId("VelriRo.Product"); }
  }
}
