namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Server
{
  using System;
  
  
  /// <summary>
  /// Each member is a distinct bit, so members combine with bitwise OR. None is zero, meaning no
  /// flag is set.
  /// </summary>
  [Flags]
  public enum RdProvidedMethodFlags
  {
    None = 0,
    IsGenericMethod = 1 << 0,
    IsStatic = 1 << 1,
    IsFamily = 1 << 2,
    IsFamilyAndAssembly = 1 << 3,
    IsFamilyOrAssembly = 1 << 4,
    IsVirtual = 1 << 5,
    IsFinal = 1 << 6,
    IsPublic = 1 << 7,
    IsAbstract = 1 << 8,
    IsHideBySig = 1 << 9,
    IsConstructor = 1 << 10
  }
}
