/*
 * Keeps a target dictionary in step with a source dictionary, holding only entries whose value
 * passes the predicate stored in a property. Source add and remove events and predicate changes
 * are handled under one lock, so a refilter never interleaves with a source update. The private
 * Add and Remove overloads log and then forward the call. Both RemoveIfExist overloads remove only
 * after a presence check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace DPA.Plugin.Implementation
{
  public static class CollectionEventsEx
  {
    [PublicAPI]
    public static void FlowIntoFiltered<TKey, TValue>(
      [NotNull]this IDictionaryEvents<TKey, TValue> source,
      Lifetime lifetime,
      [NotNull] DictionaryEvents<TKey, TValue> target,
      [NotNull] IProperty<Func<TValue, bool>> filteringPredicate,
      [CanBeNull] ILogger logger = null)
    {
      var monitor = new object();

      source.AddRemove.Advise(lifetime, args =>
      {
        lock (monitor)
        {
          var predicate = filteringPredicate.Value;
          logger?.Trace("FlowIntoFiltered: source.Advise action: {0}, value {1}, predicate {2}@{3}",
              args.Action, args.Value, predicate, predicate?.GetHashCode());
          // With no predicate set, source changes are dropped; the refilter on the next predicate
          // change brings the target up to date from the source.
          if(predicate == null)
            return;

          var pair = args.Value;
          switch(args.Action)
          {
            case AddRemove.Add:
              if(predicate(pair.Value))
                target.Add(pair, logger);
              break;
            case AddRemove.Remove:
              // Forwarded without testing the predicate, since the entry may have been added under
              // an earlier one.
              target.Remove(pair, logger);
              break;
            default:
              throw new ArgumentOutOfRangeException();
          }
        }
      });

      filteringPredicate.Change.Advise(lifetime, args =>
      {
        lock (monitor)
        {
          // Only a fresh new value triggers a refilter; acknowledgements are skipped.
          if(args.IsAcknowledging || !args.HasNew)
            return;

          var predicate = args.New;
          logger?.Trace("FlowIntoFiltered: filteringPredicate.Advise: {0}@{1}", predicate, predicate.GetHashCode());

          // Copied to an array so the target is not changed while it is being enumerated. With
          // target {a:1, b:2} and new predicate v > 1, a is removed and b stays.
          var notMatching = target.Where(item => !predicate(item.Value)).ToArray();
          foreach(var pair in notMatching)
            target.Remove(pair, logger);

          var fromSource = ((IEnumerable<KeyValuePair<TKey, TValue>>) source).ToArray();
          // Adds accepted source entries whose key is absent; keys already in the target keep
          // their current value.
          foreach(var pair in fromSource)
            if(predicate(pair.Value) && !target.ContainsKey(pair.Key))
              target.Add(pair, logger);
        }
      });
    }

    private static void Add<TKey, TValue>(
      [NotNull] this IDictionaryEvents<TKey, TValue> target,
      KeyValuePair<TKey, TValue> keyValuePair,
      [CanBeNull] ILogger logger = null)
    {
      logger?.Trace($"{nameof(Add)}: pair {keyValuePair}");
      target.Add(keyValuePair);
    }

    private static void Remove<TKey, TValue>(
      [NotNull]this IDictionaryEvents<TKey, TValue> target,
      KeyValuePair<TKey, TValue> keyValuePair,
      [CanBeNull] ILogger logger = null)
    {
      logger?.Trace($"{nameof(Remove)}: pair {keyValuePair}");
      target.Remove(keyValuePair);
    }

    [PublicAPI]
    public static void RemoveIfExist<TKey, TValue>(
      [NotNull]this IDictionaryEvents<TKey, TValue> target,
      [NotNull] TKey key,
      [NotNull] TValue value,
      [CanBeNull] ILogger logger = null)
    {
      var keyValuePair = new KeyValuePair<TKey, TValue>(key, value);

      var contains = target.Contains(keyValuePair);
      logger?.Trace($"{nameof(RemoveIfExist)}: contains {contains}, pair {keyValuePair}");
      if(contains)
        target.Remove(keyValuePair);
    }

    [PublicAPI]
    public static void RemoveIfExist<TKey, TValue>(
      [NotNull] this IDictionaryEvents<TKey, TValue> target,
      [NotNull] TKey key,
      [CanBeNull] ILogger logger = null)
    {
      var contains = target.ContainsKey(key);
      logger?.Trace($"{nameof(RemoveIfExist)}: contains {contains}, key {key}");
      if(contains)
        target.Remove(key);
    }
  }
}
