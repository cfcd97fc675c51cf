/*
 * Default icon extractor: GetAppIcon returns null for every path, and subclasses can override it
 * to supply an image.
 */
using JetBrains.Application;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Util;
using System.Windows.Media;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions
{
  [ShellComponent]
  public class BaseAppIconExtractorComponent : IAppIconExtractor
  {
    public virtual ImageSource GetAppIcon(FileSystemPath path)
    {
      return null;
    }
  }
}
