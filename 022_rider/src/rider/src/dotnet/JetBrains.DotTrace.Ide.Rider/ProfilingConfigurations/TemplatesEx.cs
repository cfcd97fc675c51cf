/*
 * Converts a template entry into a view with the same id and name, passing its icon id through the
 * icon host's Transform.
 */
using JetBrains.IDE.UI;
using JetBrains.Profiler.Configurations;
using JetBrains.Rider.Model;

namespace JetBrains.DotTrace.Ide.Rider.ProfilingConfigurations {
  public static class TemplatesEx {
    public static TemplateView ToView(this TemplateEntry entry, IconHostBase iconHostBase) {
      return new TemplateView(entry.Id, entry.Name, iconHostBase.Transform(entry.IconId));
    }
  }
}
