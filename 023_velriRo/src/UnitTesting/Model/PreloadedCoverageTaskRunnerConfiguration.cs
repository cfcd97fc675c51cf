/*
 * Holds the complete settings a preloaded coverage task runner is built with: target framework,
 * platform, coverage and attribute filters, the NGen flag and extra environment variables.
 * Equality and hashing cover all six properties, so two configurations count as equal exactly when
 * every setting matches.
 */
using System;
using JetBrains.Metadata.Access;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;
using JetBrains.velriRo.Workspace.Contract.Filtering;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model
{
  /// <summary>
  /// Each configurator sets some of these properties, so the object is mutable; it must not be
  /// changed while it serves as a hash key.
  /// </summary>
  internal class PreloadedCoverageTaskRunnerConfiguration : IEquatable<PreloadedCoverageTaskRunnerConfiguration>
  {
    public TargetFrameworkId TargetFrameworkId { get; set; }

    public TargetPlatform TargetPlatform { get; set; }

    public CoverageFilterSet CoverageFilters { get; set; }

    public AttributeFilterSet AttributeFilters { get; set; }

    public bool UseNgenImages { get; set; }

    public Tuple<string, string>[] AdditionalEnvironment { get; set; }

    public bool Equals(PreloadedCoverageTaskRunnerConfiguration other)
    {
      if (other is null)
      {
        return false;
      }

      if (ReferenceEquals(this, other))
      {
        return true;
      }

      // The static object.Equals treats two null filter sets as equal and a null set as unequal to
      // a non-null one. The environment arrays are compared with ArrayUtil.Equals and not by
      // reference, so freshly built arrays with the same tuples still match.
      return Equals(CoverageFilters, other.CoverageFilters) && Equals(AttributeFilters, other.AttributeFilters) &&
             Equals(TargetFrameworkId, other.TargetFrameworkId) && Equals(TargetPlatform, other.TargetPlatform) &&
             Equals(UseNgenImages, other.UseNgenImages) &&
             ArrayUtil.Equals<Tuple<string, string>>(AdditionalEnvironment, other.AdditionalEnvironment);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj))
        return false;

      if (ReferenceEquals(this, obj))
        return true;

      // Requiring the exact same runtime type means a derived instance never equals a base
      // instance, even with identical property values.
      if (obj.GetType() != this.GetType())
        return false;

      return Equals((PreloadedCoverageTaskRunnerConfiguration) obj);
    }

    public override int GetHashCode()
    {
      // Unchecked lets the multiply-and-xor wrap around on overflow instead of throwing. For
      // example, a CoverageFilters hash of 1 with null AttributeFilters gives (1 * 397) ^ 0 = 397
      // before the framework id is mixed in.
      unchecked
      {
        // Null filter sets add 0, which matches Equals treating two nulls as equal.
        var hashCode = CoverageFilters != null ? CoverageFilters.GetHashCode() : 0;
        hashCode = (hashCode * 397) ^ (AttributeFilters != null ? AttributeFilters.GetHashCode() : 0);
        hashCode = (hashCode * 397) ^ TargetFrameworkId.GetHashCode();
        hashCode = (hashCode * 397) ^ TargetPlatform.GetHashCode();
        hashCode = (hashCode * 397) ^ UseNgenImages.GetHashCode();
        hashCode = (hashCode * 397) ^ ArrayUtil.GetHashCode<Tuple<string, string>>(AdditionalEnvironment);

        return hashCode;
      }
    }
  }
}
