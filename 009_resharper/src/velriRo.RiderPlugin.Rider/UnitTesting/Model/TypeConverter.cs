/*
 * Converts target framework IDs to and from their Rd moniker form, both for a single value and for
 * sequences.
 */
using System.Collections.Generic;
using JetBrains.Util.Dotnet.TargetFrameworkIds;
using JetBrains.Rider.Model;
using System.Linq;
using System.Runtime.CompilerServices;
using JetBrains.Util;

namespace JetBrains.velriRo.RiderPlugin.Backend.RdModel
{
  /// <summary>
  /// The extension methods to help with converting between C# types, declared in moniker, and Rd layer.
  /// </summary>
  internal static class TypeConverter
  {
    public static RdVelriRoTargetFrameworkMoniker ToRd(this TargetFrameworkId framework)
    {
      // The moniker carries the unique string as its id and a short presentable name for display.
      return new RdVelriRoTargetFrameworkMoniker(framework.UniqueString,
        JetBrains.velriRo.Shared.Utils.TargetFrameworkPresentableNameProvider.GetShortName(framework));
    }

    public static IEnumerable<RdVelriRoTargetFrameworkMoniker> ToRd(
      this IEnumerable<TargetFrameworkId>
        frameworks)
    {
      // Select is lazy, so conversion runs only when the result is enumerated, and again on each
      // enumeration.
      return frameworks.Select(ToRd);
    }

    public static TargetFrameworkId FromRd(this RdVelriRoTargetFrameworkMoniker rdFramework)
    {
      // Only Id is used, so the short name is dropped and a ToRd/FromRd round trip rebuilds the
      // framework from its unique string.
      return TargetFrameworkId.Create(rdFramework.Id);
    }

    public static IEnumerable<TargetFrameworkId> FromRd(
      this IEnumerable<RdVelriRoTargetFrameworkMoniker> rdFrameworks)
    {
      return rdFrameworks.Select(FromRd);
    }
  }
}
