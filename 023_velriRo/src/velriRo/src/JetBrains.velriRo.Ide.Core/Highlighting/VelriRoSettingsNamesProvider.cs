/*
 * Maps highlighting attribute ids to settings names under a fixed pair of base-class prefixes, and
 * builds each external name as "velriRo." plus the presentable name converted to upper-case
 * dash-separated form.
 */
using JetBrains.TextControl.DocumentMarkup;

namespace JetBrains.velriRo.Ide.Core.Highlighting
{
  internal class VelriRoSettingsNamesProvider : PrefixBasedSettingsNamesProvider
  {
    public VelriRoSettingsNamesProvider()
      : base("velriRo Code", "DOT_COVER")
    {
    }

    public override string GetExternalName(string attributeId)
    {
      return "velriRo." +
             RiderDefaultHighlighterNamesProvider.ToUpperCaseDashSeparatedString(GetPresentableName(attributeId));
    }
  }
}
