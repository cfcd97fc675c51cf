// Stand-in for the platform's data contexts: what an action is given to work on, looked up by typed constants.
using System.Collections.Generic;

namespace JetBrains.Application.DataContext
{
  public sealed class DataConstant<T> where T : class
  {
    public DataConstant(string name) { }
  }

  public interface IDataContext
  {
    T GetData<T>(DataConstant<T> constant) where T : class;
  }

  /// <summary>Puts a value into an action's data context.</summary>
  public interface IDataRule
  {
    void Apply(DataContext context);
  }

  public sealed class DataContext : IDataContext
  {
    private readonly Dictionary<object, object> myData = new Dictionary<object, object>();

    public DataContext(JetBrains.Application.Components.ComponentContainer container = null) { Container = container; }

    /// <summary>The components of the level the context was made at (the shell, or the solution).</summary>
    public JetBrains.Application.Components.ComponentContainer Container { get; }

    public DataContext Add<T>(DataConstant<T> constant, T value) where T : class
    {
      myData[constant] = value;
      return this;
    }

    public T GetData<T>(DataConstant<T> constant) where T : class => myData.TryGetValue(constant, out var value) ? (T) value : null;
  }

  public static class DataContextEx
  {
    public static T TryGetComponent<T>(this IDataContext context) where T : class =>
      (context as DataContext)?.Container?.TryResolve(typeof(T)) as T;

    public static T GetComponent<T>(this IDataContext context) where T : class =>
      context.TryGetComponent<T>() ?? throw new System.InvalidOperationException("No component " + typeof(T).FullName + " in the data context");
  }
}
