// Stand-in for JetBrains.Collections.Viewable's source helpers: advising a handler that takes no value.
using System;
using JetBrains.Core;
using JetBrains.Lifetimes;

namespace JetBrains.Collections.Viewable
{
  public static class SourceEx
  {
    public static void Advise<T>(this ISource<T> source, Lifetime lifetime, Action handler) => source.Advise(lifetime, _ => handler());

    public static void Advise(this ISource<Unit> source, Lifetime lifetime, Action handler) =>
      source.Advise(lifetime, _ => handler());
  }
}
