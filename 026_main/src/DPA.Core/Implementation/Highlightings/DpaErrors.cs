namespace DPA.Plugin.Implementation.Highlightings
{
  // The group of DPA's highlightings in the inspection settings.
  public static class DpaErrors
  {
  }
}
