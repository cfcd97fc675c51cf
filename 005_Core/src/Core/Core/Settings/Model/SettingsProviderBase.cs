/*
 * Implements the settings provider operations once, on top of a context-bound live store that each
 * subclass supplies. Every method forwards to that store, so the mount points a subclass binds
 * decide which storage layer is read and written. Indexed entries can be handled one index at a
 * time or as whole lists.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.velriRo.Interactive.Core.Settings.Model.Interface;
using JetBrains.Lifetimes;

namespace JetBrains.velriRo.Interactive.Core.Settings.Model
{
  public abstract class SettingsProviderBase : ISettingsProvider
  {
    protected abstract IContextBoundSettingsStoreLive ContextBoundSettingsStore { get; }

    public TEntryValue GetValue<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> getterExpression)
    {
      return ContextBoundSettingsStore.GetValue(getterExpression);
    }

    /// <summary>
    /// The returned property follows the stored value for the given lifetime.
    /// </summary>
    public IProperty<TEntryValue> GetValueProperty<TKeyClass, TEntryValue>(
      Lifetime lifetime, Expression<Func<TKeyClass, TEntryValue>> getterExpression)
    {
      return SettingsStoreEx.GetValueProperty(ContextBoundSettingsStore, lifetime, getterExpression);
    }

    public void SetValue<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> getterExpression,
      TEntryValue value)
    {
      ContextBoundSettingsStore.SetValue(getterExpression, value);
    }

    public void ResetValue<TKeyClass, TEntryValue>(
      Expression<Func<TKeyClass, TEntryValue>> getterExpression)
    {
      ContextBoundSettingsStore.ResetValue(getterExpression);
    }

    /// <summary>
    /// A missing index yields default(TEntryValue), for example null for strings or 0 for ints.
    /// </summary>
    public TEntryValue GetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>(
      Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> getterExpression, TEntryIndex index)
    {
      return ContextBoundSettingsStore.GetIndexedValue(getterExpression, index, null,
        default(TEntryValue));
    }

    public void SetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>(
      Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> getterExpression,
      TEntryIndex index, TEntryValue value)
    {
      ContextBoundSettingsStore.SetIndexedValue(getterExpression, index, value);
    }

    /// <summary>
    /// Returns the values only and discards their indices.
    /// </summary>
    public IEnumerable<TEntryValue> GetValues<TKeyClass, TEntryIndex, TEntryValue>(
      Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> getterExpression)
    {
      return ContextBoundSettingsStore.EnumIndexedValues(getterExpression);
    }

    /// <summary>
    /// Lists are stored under contiguous int indices starting at 0.
    /// </summary>
    public void SetValues<TKeyClass, TEntryValue>(
      Expression<Func<TKeyClass, IIndexedEntry<int, TEntryValue>>> getterExpression,
      IEnumerable<TEntryValue> values)
    {
      // Existing indices are cleared first so that a shorter list leaves no stale entries; three
      // stored values replaced by two end up as indices 0 and 1 only.
      ContextBoundSettingStoreEx.ResetIndexedValues(ContextBoundSettingsStore, getterExpression);
      var index = 0;
      foreach (var entryValue in values)
        ContextBoundSettingsStore.SetIndexedValue(getterExpression, index++, entryValue);
    }

    /// <summary>
    /// The callback runs on each change of the given entry until lifetime ends.
    /// </summary>
    public void AdviceChange(Lifetime lifetime, SettingsEntry entry, Action onChange)
    {
      ContextBoundSettingsStore.AdviseChange(lifetime, entry, onChange);
    }
  }
}
