/*
 * Provides two pencil-filter toggles, one for gutter markers and one for line backgrounds, that
 * both read and write the same two stored settings: an enable flag and a HighlightingMode. When
 * reading, each subclass folds that pair into a single bool. When writing, it turns the toggled
 * bool back into a new pair and uses the old pair, so that switching one view on or off leaves the
 * other view as it was. The base class watches both settings application-wide and fires Changed
 * whenever either one changes, so a toggle also refreshes after edits made on the options page.
 */
namespace JetBrains.velriRo.RiderPlugin.Backend.Highlighting.Pencils
{
  using DataFlow;
  using ReSharper.Feature.Services.Pencils.Filters;
  using Lifetimes;
  using Application.Settings;
  using System.Linq.Expressions;
  using Ide.Core.Highlighting.Model.Interface;

  internal abstract class VelriRoPencilsFilterBase : PencilsFilterBase, ICustomPencilsFilter
  {
    /// <summary>
    /// Expression trees rather than plain delegates, because the settings store identifies an entry
    /// by its property path.
    /// </summary>
    protected static readonly Expression<System.Func<HighlightingSettings, bool>> ENABLE_HIGHLIGHTING_PROPERTY_PATH = settings => settings.HighlightingEnabled;
    protected static readonly Expression<System.Func<HighlightingSettings, HighlightingMode>> HIGHLIGHTING_MODE_PROPERTY_PATH = settings => settings.HighlightingMode;

    protected VelriRoPencilsFilterBase(Lifetime lifetime, string id, string title, IProperty<bool> isVisible, bool isEnabledByDefault, ISettingsStore settingsStore)
      : base(id, title, isVisible, isEnabledByDefault)
    {
      // The signal's name is built from the filter id, so the two filters get distinct signal
      // names.
      Changed = new SimpleSignal(lifetime, id + ".Changed");
      // A live binding in the application-wide context reports changes no matter which context or
      // editor made them.
      var settings = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      // Both settings fire the same signal, because a change to either one can flip this filter's
      // bool.
      settings.GetValueProperty(lifetime, ENABLE_HIGHLIGHTING_PROPERTY_PATH).Change.Advise(lifetime, _ => Changed.Fire());
      settings.GetValueProperty(lifetime, HIGHLIGHTING_MODE_PROPERTY_PATH).Change.Advise(lifetime, _ => Changed.Fire());
    }

    public override string Kind => null;
    public ISimpleSignal Changed { get; }
    /// <summary>
    /// Maps the stored pair to this filter's on/off state; used by GetValue.
    /// </summary>
    protected abstract bool FromHighlightingSettings(bool highlightingEnable, HighlightingMode highlightingMode);
    /// <summary>
    /// Maps a new on/off state plus the currently stored pair to the pair that should be written;
    /// used by SetValue.
    /// </summary>
    protected abstract (bool enable, HighlightingMode highlightingMode) ToHighlightingSettings(bool value, IContextBoundSettingsStore oldValuesSource);

    public bool GetValue(IContextBoundSettingsStore source)
    {
      var highlightingEnabled = source.GetValue(ENABLE_HIGHLIGHTING_PROPERTY_PATH);
      var highlightingMode = source.GetValue(HIGHLIGHTING_MODE_PROPERTY_PATH);
      return FromHighlightingSettings(highlightingEnabled, highlightingMode);
    }

    public void SetValue(bool value, IContextBoundSettingsStore dest, IContextBoundSettingsStore oldValuesSource)
    {
      // The old values are passed so the subclass can merge the change with the mode the other
      // filter depends on.
      var (enableHighlighting, highlightingMode) = ToHighlightingSettings(value, oldValuesSource);
      dest.SetValue(HIGHLIGHTING_MODE_PROPERTY_PATH, highlightingMode);
      dest.SetValue(ENABLE_HIGHLIGHTING_PROPERTY_PATH, enableHighlighting);
    }

    /// <summary>
    /// Copies the raw pair without any mapping, so copying through either filter copies the other
    /// filter's state too.
    /// </summary>
    public void CopyValue(IContextBoundSettingsStore source, IContextBoundSettingsStore dest)
    {
      var highlightingEnabled = source.GetValue(ENABLE_HIGHLIGHTING_PROPERTY_PATH);
      var highlightingMode = source.GetValue(HIGHLIGHTING_MODE_PROPERTY_PATH);
      dest.SetValue(ENABLE_HIGHLIGHTING_PROPERTY_PATH, highlightingEnabled);
      dest.SetValue(HIGHLIGHTING_MODE_PROPERTY_PATH, highlightingMode);
    }

    /// <summary>
    /// Resetting both shared settings also resets the sibling filter's state.
    /// </summary>
    public void ResetValue(IContextBoundSettingsStore dest)
    {
      dest.ResetValue(ENABLE_HIGHLIGHTING_PROPERTY_PATH);
      dest.ResetValue(HIGHLIGHTING_MODE_PROPERTY_PATH);
    }
  }

  internal class VelriRoLineMarkersPencilsFilter : VelriRoPencilsFilterBase
  {
    public VelriRoLineMarkersPencilsFilter(Lifetime lifetime, IProperty<bool> isVisibleProperty, ISettingsStore settingsStore) : base(lifetime, "velriRoLineMarkersFilterId", "Gutter Markers", isVisibleProperty, true, settingsStore)
    {
    }

    /// <summary>
    /// The gutter is on only when highlighting is enabled and the mode is Markers or Both; for
    /// example (true, Background) reads as false.
    /// </summary>
    protected override bool FromHighlightingSettings(bool highlightingEnable, HighlightingMode highlightingMode)
    {
      return highlightingEnable && highlightingMode != HighlightingMode.Background;
    }

    /// <summary>
    /// Worked cases, given as old pair to new pair: turning on from (true, Background) gives (true,
    /// Both); turning off from (true, Both) gives (true, Background); turning off from (true,
    /// Markers) gives (false, Markers).
    /// </summary>
    protected override (bool enable, HighlightingMode highlightingMode) ToHighlightingSettings(bool value, IContextBoundSettingsStore oldValuesSource)
    {
      var wasEnabled = oldValuesSource.GetValue(ENABLE_HIGHLIGHTING_PROPERTY_PATH);
      var oldHighlightingMode = oldValuesSource.GetValue(HIGHLIGHTING_MODE_PROPERTY_PATH);
      if (value)
      {
        if (wasEnabled)
          return (true, oldHighlightingMode == HighlightingMode.Background
            ? HighlightingMode.Both
            : oldHighlightingMode);
        // Highlighting was off, so the old mode is dropped and only markers are shown; for example
        // (false, Both) becomes (true, Markers).
        return (true, HighlightingMode.Markers);
      }

      // Turning off while highlighting is already disabled writes back the old pair unchanged.
      if (!wasEnabled)
        return (false, oldHighlightingMode);
      switch (oldHighlightingMode)
      {
        case HighlightingMode.Markers:
          // Markers were the only thing shown, so highlighting is disabled while the stored mode
          // stays Markers.
          return (false, oldHighlightingMode);
        case HighlightingMode.Both:
          return (true, HighlightingMode.Background);
        // Reached for Background, where markers are already hidden, so the enabled pair is kept as
        // it is.
        default:
          return (true, oldHighlightingMode);
      }
    }
  }

  internal class VelriRoBackgroundsPencilsFilter : VelriRoPencilsFilterBase
  {
    public VelriRoBackgroundsPencilsFilter(Lifetime lifetime, IProperty<bool> isVisibleProperty, ISettingsStore settingsStore) : base(lifetime, "velriRoBackgroundsFilterId", "Background", isVisibleProperty, true, settingsStore)
    {
    }

    protected override bool FromHighlightingSettings(bool highlightingEnable, HighlightingMode highlightingMode)
    {
      // Mirror of the gutter filter: on only when highlighting is enabled and the mode is
      // Background or Both.
      return highlightingEnable && highlightingMode != HighlightingMode.Markers;
    }

    /// <summary>
    /// Same logic as the gutter filter with Markers and Background swapped; for example, turning
    /// off from (true, Both) gives (true, Markers), and turning on from (false, Markers) gives
    /// (true, Background).
    /// </summary>
    protected override (bool enable, HighlightingMode highlightingMode) ToHighlightingSettings(bool value, IContextBoundSettingsStore oldValuesSource)
    {
      var wasEnabled = oldValuesSource.GetValue(ENABLE_HIGHLIGHTING_PROPERTY_PATH);
      var oldHighlightingMode = oldValuesSource.GetValue(HIGHLIGHTING_MODE_PROPERTY_PATH);
      if (value)
      {
        if (wasEnabled)
          return (true, oldHighlightingMode == HighlightingMode.Markers
            ? HighlightingMode.Both
            : oldHighlightingMode);
        return (true, HighlightingMode.Background);
      }

      if (!wasEnabled)
        return (false, oldHighlightingMode);
      switch (oldHighlightingMode)
      {
        case HighlightingMode.Background:
          return (false, oldHighlightingMode);
        case HighlightingMode.Both:
          return (true, HighlightingMode.Markers);
        default:
          return (true, oldHighlightingMode);
      }
    }
  }
}
