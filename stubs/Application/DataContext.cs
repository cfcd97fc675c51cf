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

  public sealed class DataContext : IDataContext
  {
    private readonly Dictionary<object, object> myData = new Dictionary<object, object>();

    public DataContext Add<T>(DataConstant<T> constant, T value) where T : class
    {
      myData[constant] = value;
      return this;
    }

    public T GetData<T>(DataConstant<T> constant) where T : class => myData.TryGetValue(constant, out var value) ? (T) value : null;
  }
}
