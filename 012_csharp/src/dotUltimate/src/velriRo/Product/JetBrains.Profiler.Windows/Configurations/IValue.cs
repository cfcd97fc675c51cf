/*
 * Defines a value that holds a type-to-string map, with one string per type.
 */
using System;
using System.Collections.Generic;

namespace JetBrains.Profiler.Configurations {
  public interface IValue {
    Dictionary<Type, string> BindTo { get; }
  }
}
