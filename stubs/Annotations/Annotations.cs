// Stand-in for JetBrains.Annotations: the code-analysis attributes the parts use. They carry no behaviour.
using System;

namespace JetBrains.Annotations
{
  [AttributeUsage(AttributeTargets.All)]
  public sealed class NotNullAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.All)]
  public sealed class CanBeNullAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.All)]
  public sealed class ItemNotNullAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.All)]
  public sealed class PublicAPIAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.All)]
  public sealed class UsedImplicitlyAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Delegate)]
  public sealed class StringFormatMethodAttribute : Attribute
  {
    public StringFormatMethodAttribute(string formatParameterName) { }
  }

  /// <summary>The classes marked with an attribute so marked are used by reflection (components).</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class MeansImplicitUseAttribute : Attribute { }
}
