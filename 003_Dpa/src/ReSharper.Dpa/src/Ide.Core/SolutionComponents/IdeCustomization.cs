/*
 * Default IDE customization hooks for subclasses to override: no action transformer, and the ETW
 * install action is unavailable.
 */
using JetBrains.Annotations;
using JetBrains.IDE.UI;
using JetBrains.ProjectModel;

namespace JetBrains.DPA.Ide.Core.SolutionComponents
{
  [SolutionComponent]
  public class IdeCustomization
  {
    [CanBeNull]
    public virtual ActionModelTransformer GetActionTransformer() =>
      null;

    public virtual bool IsInstallETWActionAvailable() =>
      false; 
  }
}
