// ReSharper disable InconsistentNaming

namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Client
{
  /// <summary>
  /// <p>Represents enum schema:</p> 
  /// <code>
  /// enum RdProvidedEntityType { TypeInfo, MethodInfo, ConstructorInfo, PropertyInfo, FieldInfo, EventInfo, ParameterInfo }
  /// </code>
  /// </summary> 
  public enum RdProvidedEntityType
  {
    TypeInfo,
    MethodInfo,
    ConstructorInfo,
    PropertyInfo,
    FieldInfo,
    EventInfo,
    ParameterInfo
  }
}
