/*
 * Defines an invisible menu anchor placed right after the standard quick-fix anchor, used as the
 * parent of the suppression submenu.
 */
using JetBrains.Annotations;
using JetBrains.Application.UI.Controls.BulbMenu.Anchors;
using JetBrains.ReSharper.Feature.Services.Intentions;

namespace DPA.Plugin.Implementation.Highlightings
{
  public static class DpaQuickFixAnchors
  {
    [NotNull]
    public static readonly InvisibleAnchor RootAnchor
      = IntentionsAnchors.QuickFixesAnchor.CreateNext(false);
  }
}
