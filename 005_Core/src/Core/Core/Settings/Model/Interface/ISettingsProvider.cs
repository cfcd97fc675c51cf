/*
 * Reads, writes and resets settings entries, each chosen by an expression over a key class such as
 * a getter lambda naming the entry's property. Indexed entries are read and written one index at a
 * time or as all values together. A change to an entry can be watched for a lifetime. The global
 * and snapshot providers share this contract, and only the snapshot one adds a way to write to
 * disk at once.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;

namespace JetBrains.velriRo.Interactive.Core.Settings.Model.Interface
{
  /// <summary>Typed access to one layer of settings.</summary>
  public interface ISettingsProvider
  {
    TEntryValue GetValue<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> getterExpression);
    IProperty<TEntryValue> GetValueProperty<TKeyClass, TEntryValue>(Lifetime lifetime, Expression<Func<TKeyClass, TEntryValue>> getterExpression);
    void SetValue<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> getterExpression, TEntryValue value);
    void ResetValue<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> getterExpression);
    TEntryValue GetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>(Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> getterExpression, TEntryIndex index);
    void SetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>(Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> getterExpression, TEntryIndex index, TEntryValue value);
    IEnumerable<TEntryValue> GetValues<TKeyClass, TEntryIndex, TEntryValue>(Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> getterExpression);
    /// <summary>
    /// Unlike GetValues, this one needs an entry indexed by int.
    /// </summary>
    void SetValues<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, IIndexedEntry<int, TEntryValue>>> getterExpression, IEnumerable<TEntryValue> values);
    /// <summary>
    /// The callback takes no arguments, and it is bound to the given lifetime.
    /// </summary>
    void AdviceChange(Lifetime lifetime, SettingsEntry entry, Action onChange);
  }

  /// <summary>The settings of the application.</summary>
  public interface IGlobalSettingsProvider : ISettingsProvider
  {
  }

  /// <summary>The settings of a snapshot, in the file beside it.</summary>
  public interface ISnapshotSettingsProvider : ISettingsProvider
  {
    void SaveToDiskNow();
  }
}
