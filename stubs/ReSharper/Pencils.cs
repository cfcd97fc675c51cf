// Stand-in for ReSharper's pencils (JetBrains.ReSharper.Feature.Services.Pencils.Filters): the filters of the editor's
// highlightings that the pencil popup lists, each with its value kept in the settings.
using System.Collections.Generic;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;

namespace JetBrains.ReSharper.Feature.Services.Pencils.Filters
{
  public interface IPencilsFilter
  {
    string Id { get; }
    string Title { get; }
    /// <summary>The kind of highlightings the filter holds back (null: a filter of its own values).</summary>
    string Kind { get; }
    IProperty<bool> IsVisible { get; }
    bool IsEnabledByDefault { get; }
  }

  /// <summary>A filter whose value is that of its own settings.</summary>
  public interface ICustomPencilsFilter : IPencilsFilter
  {
    bool GetValue(IContextBoundSettingsStore source);
    void SetValue(bool value, IContextBoundSettingsStore dest, IContextBoundSettingsStore oldValuesSource);
    void CopyValue(IContextBoundSettingsStore source, IContextBoundSettingsStore dest);
    void ResetValue(IContextBoundSettingsStore dest);
    /// <summary>Fires when the value may have changed.</summary>
    ISimpleSignal Changed { get; }
  }

  public abstract class PencilsFilterBase : IPencilsFilter
  {
    protected PencilsFilterBase(string id, string title, IProperty<bool> isVisible, bool isEnabledByDefault)
    {
      Id = id;
      Title = title;
      IsVisible = isVisible;
      IsEnabledByDefault = isEnabledByDefault;
    }

    public string Id { get; }
    public string Title { get; }
    public abstract string Kind { get; }
    public IProperty<bool> IsVisible { get; }
    public bool IsEnabledByDefault { get; }
  }

  public interface IPencilsFiltersProvider
  {
    IEnumerable<IPencilsFilter> GetFilters(Lifetime lifetime, ISolution solution, ISettingsStore store);
  }
}
