/*
 * Pairs a method's name parts with its module and an id, which is MethodId.Empty when built
 * without one; IsPersisted tells the two apart.
 */
using DPA.Plugin.Model.Id;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DPA.Plugin.Model {
  [DebuggerDisplay("Name = {NameParts}")]
  public class Method {
    public MethodId Id { get; }
    public Module Module { get; }
    public MethodNameParts NameParts { get; }

    public Method(Module module, MethodNameParts nameParts) : this(MethodId.Empty, module, nameParts) { }

    public Method(MethodId id, Module module, MethodNameParts nameParts) {
      Id = id;
      Module = module;
      NameParts = nameParts;
    }

    public bool IsPersisted => Id != MethodId.Empty;


    /// <summary>
    /// Matches by Id only, after the null and runtime-type checks; methods made without an id all
    /// share MethodId.Empty, so this comparer suits persisted methods.
    /// </summary>
    private sealed class ByMethodIdEqualityComparer : IEqualityComparer<Method> {
      public bool Equals(Method x, Method y) {
        if (ReferenceEquals(x, y)) return true;
        if (x == null) return false;
        if (y == null) return false;
        if (x.GetType() != y.GetType()) return false;
        return x.Id.Equals(y.Id);
      }

      public int GetHashCode(Method method) => method.Id.GetHashCode();
    }

    public static IEqualityComparer<Method> ByMethodIdComparer { get; } = new ByMethodIdEqualityComparer();
  }
}
