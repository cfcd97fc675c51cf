// Stand-in for the collection helpers of JetBrains.Lifetimes (JetBrains.Collections).
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.Collections
{
  public static class CollectionEx
  {
    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> items) where T : class => items.Where(item => item != null);
  }
}
