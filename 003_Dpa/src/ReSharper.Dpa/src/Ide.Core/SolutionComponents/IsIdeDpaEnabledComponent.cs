/*
 * Exposes the application-wide DPA enabled setting as a live property. Other code receives it
 * through IsEnabled but cannot write to it directly. SetEnabled writes using a private token.
 */
using DPA.Plugin.Settings;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using JetBrains.ProjectModel;

namespace JetBrains.DPA.Ide.Core.SolutionComponents
{
  [SolutionComponent]
  public class IsIdeDpaEnabledComponent
  {
    private readonly IProperty<bool> myIsEnabled;
    /// <summary>
    /// Passing this token to SetValue is what lets SetEnabled change a property that EnsureReadonly
    /// has locked against other writers.
    /// </summary>
    private readonly StandardPreconditions.ReadonlyToken myWriteToken = new StandardPreconditions.ReadonlyToken("IsIdeDpaEnabledComponent");

    public IsIdeDpaEnabledComponent(Lifetimes.Lifetime lifetime, ISettingsStore settingsStore)
    {
      var bindToApplicationSettings =
        settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);

      myIsEnabled =
        bindToApplicationSettings.GetValueProperty<DpaSettings, bool>(lifetime,
          DpaSettings.IsEnabledExpr).EnsureReadonly(myWriteToken);
    }

    public virtual IProperty<bool> IsEnabled => myIsEnabled;
    
    public virtual void SetEnabled(bool enabled)
    {
      myIsEnabled.SetValue(enabled, myWriteToken);
    }
  }
}
