/*
 * Declares an attribute that records third-party license text on an assembly.
 */
namespace JetBrains.Launcher.Msil.SharpZipLib;

using System;

[AttributeUsage(AttributeTargets.Assembly)]
internal class ThirdPartyLicenseAttribute : Attribute
{
  public ThirdPartyLicenseAttribute(String product, String text)
  {
  }
}
