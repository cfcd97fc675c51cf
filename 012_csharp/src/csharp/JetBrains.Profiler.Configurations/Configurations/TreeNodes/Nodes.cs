/*
 * Base types for the configuration tree. Leaves report null Children, dictionary nodes derive
 * Children from a keyed map, and value nodes declare which settings properties they edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Profiler.Configuration.Info;
using JetBrains.Rider.Model;
using JetBrains.Util;

namespace JetBrains.Profiler.Configurations
{
  public abstract class Node
  {
    [CanBeNull]
    public abstract List<Node> Children { get; }
  }


  public abstract class LeafNode : Node
  {
    public sealed override List<Node> Children => null;
  }

  public abstract class ValueNodeBase : LeafNode, IValue
  {
    public abstract Dictionary<Type, string> BindTo { get; }

    /// <summary>
    /// Null unless a subclass overrides it to bind individual Property keys.
    /// </summary>
    public virtual Dictionary<Property, (Type Type, string Bind)> PropertyBindings => null;
  }

  public abstract class BooleanValueNode : ValueNodeBase
  {
  }

  public abstract class EnumValueNode<T> : ValueNodeBase, IEnumValue where T : Enum
  {
    protected abstract IEnumerable<T> Values { get; }
    /// <summary>
    /// Exposes the typed values to IEnumValue users as objects.
    /// </summary>
    IEnumerable<object> IEnumValue.Values => Values.Cast<object>();
  }

  public abstract class DictNode<T> : Node
  {
    public abstract Dictionary<T, Node> ChildrenDict { get; }

    /// <summary>
    /// Builds a new list on each access, ordered as the dictionary enumerates its values.
    /// </summary>
    public sealed override List<Node> Children => ChildrenDict.Values.ToList();

    public Node GetValueSafe(T key) => ChildrenDict.GetValueSafe(key);
  }
}
