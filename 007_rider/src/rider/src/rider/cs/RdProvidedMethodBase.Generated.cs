/*
 * Abstract base shared by method and constructor descriptions. It adds a declaring type id, method
 * flags and an optional array of generic argument ids to the name and entity id of
 * RdProvidedMemberInfo. The values are set once in the constructor and have private setters. Read
 * and Write go through Polymorphic, with RdProvidedMethodBase_Unknown.Read passed to ReadAbstract.
 */
namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Server
{
  using System;
  using JetBrains.Annotations;
  using JetBrains.Collections;
  using JetBrains.Collections.Viewable;
  using JetBrains.Diagnostics;
  using JetBrains.Lifetimes;
  using JetBrains.Rd;
  using JetBrains.Rd.Base;
  using JetBrains.Rd.Impl;
  using JetBrains.Rd.Util;
  using JetBrains.Rd.Tasks;
  using JetBrains.Serialization;
  
  
  /// <summary>
  /// <p>Common abstract class for RdProvidedMethodInfo and RdProvidedConstructorInfo</p>
  /// </summary>
  public abstract class RdProvidedMethodBase : RdProvidedMemberInfo
  {
    [NotNull]
    public int DeclaringType {get; private set;}
    [NotNull]
    public RdProvidedMethodFlags Flags {get; private set;}
    [CanBeNull]
    public int[] GenericArguments {get; private set;}
    
    protected RdProvidedMethodBase (int declaringType, RdProvidedMethodFlags flags, [CanBeNull] int[] genericArguments, [CanBeNull] string name, int entityId) : base(name, entityId)
    {
      DeclaringType = declaringType;
      Flags = flags;
      GenericArguments = genericArguments;
    }
    
    public static CtxReadDelegate<RdProvidedMethodBase> Read = Polymorphic<RdProvidedMethodBase>.ReadAbstract(RdProvidedMethodBase_Unknown.Read);
    
    public static CtxWriteDelegate<RdProvidedMethodBase> Write = Polymorphic<RdProvidedMethodBase>.Write;
  }
}
