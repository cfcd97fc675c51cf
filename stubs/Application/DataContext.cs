// Stand-in for the platform's data contexts: what an action is given to work on, looked up by typed constants, and the
// data rules that give a constant's value.
using System;
using System.Collections.Generic;

namespace JetBrains.Application.DataContext
{
  public sealed class DataConstant<T>
  {
    public DataConstant(string name) { Name = name; }

    public string Name { get; }

    public override string ToString() => Name;
  }

  public interface IDataContext
  {
    T GetData<T>(DataConstant<T> constant);
  }

  /// <summary>Gives the value of a constant in a context.</summary>
  public interface IDataRule
  {
    /// <summary>Puts the rule's value into the context.</summary>
    void Apply(DataContext context);
  }

  public class DataRule<T> : IDataRule
  {
    private readonly Func<IDataContext, T> myGetValue;

    public DataRule(string name, DataConstant<T> constant, T value) : this(name, constant, _ => value) { }

    public DataRule(string name, DataConstant<T> constant, Func<IDataContext, T> getValue)
    {
      Name = name;
      DataConstant = constant;
      myGetValue = getValue;
    }

    public string Name { get; }
    public DataConstant<T> DataConstant { get; }
    public void Apply(DataContext context) => context.Add(DataConstant, myGetValue(context));
  }

  public sealed class DataContext : IDataContext
  {
    private readonly Dictionary<object, object> myData = new Dictionary<object, object>();

    public DataContext(JetBrains.Application.Components.ComponentContainer container = null) { Container = container; }

    /// <summary>The components of the level the context was made at (the shell, or the solution).</summary>
    public JetBrains.Application.Components.ComponentContainer Container { get; }

    public DataContext Add<T>(DataConstant<T> constant, T value)
    {
      myData[constant] = value;
      return this;
    }

    public T GetData<T>(DataConstant<T> constant) => myData.TryGetValue(constant, out var value) ? (T) value : default;
  }

  public static class DataContextEx
  {
    public static T TryGetComponent<T>(this IDataContext context) where T : class =>
      (context as DataContext)?.Container?.TryResolve(typeof(T)) as T;

    public static T GetComponent<T>(this IDataContext context) where T : class =>
      context.TryGetComponent<T>() ?? throw new System.InvalidOperationException("No component " + typeof(T).FullName + " in the data context");
  }
}
