// Stand-in for the platform's text controls (JetBrains.TextControl): the zone of the editors.
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.TextControl
{
  [ZoneDefinition] public interface ITextControlsZone : IZone { }
}
