/*
 * Holds the options that describe an application: one display option, the options that tell one
 * application apart from another, and any remaining options. Equality and hashing use only the
 * discriminant and other lists and never Display, so two instances that differ only in display
 * text compare equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class ApplicationOptions : IEquatable<ApplicationOptions>
  {
    public static ApplicationOptions Empty { get; }

    public ApplicationOptions(Option displayOpt, IList<Option> discriminantOpts, IList<Option> otherOpts)
    {
      Display = displayOpt;
      Discriminants = new List<Option>(discriminantOpts);
      Other = new List<Option>();

      // Null entries in otherOpts are dropped, while discriminantOpts is copied exactly as given.
      otherOpts.ForEach(o => { if (o != null) ((List<Option>)Other).Add(o); });
    }

    public Option Display { get; }
    
    public IEnumerable<Option> Discriminants { get; }

    public IEnumerable<Option> Other { get; }

    public bool Equals(ApplicationOptions other)
    {
      // Order matters here, because SequenceEqual compares the lists position by position with
      // Option.Equals.
      return Discriminants.SequenceEqual(other.Discriminants) && Other.SequenceEqual(other.Other);
    }

    public override bool Equals(object obj)
    {
      return obj is ApplicationOptions && Equals(obj as ApplicationOptions);
    }

    public override int GetHashCode()
    {
      var hash = 0;
      // Union removes options that are equal. Because the multiply follows each XOR, the result
      // depends on the order of the options, which matches the order-sensitive Equals.
      foreach (var option in Discriminants.Union(Other))
      {
        hash ^= option.GetHashCode();
        hash *= 397;
      }

      return hash;
    }

    static ApplicationOptions()
    {
      // Empty has a display option with empty name and value, and no discriminant or other
      // options.
      Empty = new ApplicationOptions(new Option(String.Empty, String.Empty), CollectionUtil.ToArray(EmptyList<Option>.Instance), CollectionUtil.ToArray(EmptyList<Option>.Instance));
    }
  }
}
