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
  public sealed class ThreadUnsafeAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.All)]
  public sealed class UsedImplicitlyAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Parameter | AttributeTargets.GenericParameter)]
  public sealed class MeansImplicitUseAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Delegate)]
  public sealed class StringFormatMethodAttribute : Attribute
  {
    public StringFormatMethodAttribute(string formatParameterName) { FormatParameterName = formatParameterName; }
    public string FormatParameterName { get; }
  }
}
