/*
 * Decides whether a directory's access control list grants write access on Windows; on other
 * platforms it answers true without checking.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Util
{
  public static class DirectoryUtil
  {
    public static bool HasWritePermissionOnDir(string path)
    {
      if (!PlatformUtil.IsRunningUnderWindows)
        return true; //for linux disinclined on determine by this way, cause exists many ways for permissions.
      var writeAllow = false;
      var writeDeny = false;
      var accessControlList = new DirectorySecurity(path,
        AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group);
      // Both explicit and inherited rules are read, keyed by security identifier. A rule counts
      // only if it carries every bit of FileSystemRights.Write, and one matching Deny overrides
      // any Allow, so an empty list gives false.
      var accessRules = accessControlList.GetAccessRules(true, true, typeof(SecurityIdentifier));
      if (accessRules == null)
        return false;
      foreach (FileSystemAccessRule rule in accessRules) {
        if ((FileSystemRights.Write & rule.FileSystemRights) != FileSystemRights.Write)
          continue;

        switch (rule.AccessControlType) {
          case AccessControlType.Allow:
            writeAllow = true;
            break;
          case AccessControlType.Deny:
            writeDeny = true;
            break;
        }
      }

      return writeAllow && !writeDeny;
    }
  }
}
