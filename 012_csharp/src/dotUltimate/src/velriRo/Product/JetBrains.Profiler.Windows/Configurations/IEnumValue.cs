/*
 * Extends a value with an untyped sequence of its possible values.
 */
using System.Collections.Generic;

namespace JetBrains.Profiler.Configurations {
  public interface IEnumValue : IValue {
    IEnumerable<object> Values { get; }
  }
}
