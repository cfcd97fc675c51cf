/*
 * Abstract base for remote member objects that expose one call, DeclaringType, which takes an int
 * and answers an int. Its static Read and Write go through
 * Polymorphic<RdProvidedMemberProcessModel>, with RdProvidedMemberProcessModel_Unknown.Read passed
 * to ReadAbstract.
 */
namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Server
{
  using System;
  using System.Collections.Generic;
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
  /// <p>Common interface for all RdProvidedMemberInfo_Xxx called by Rider backend</p>
  /// </summary>
  public abstract class RdProvidedMemberProcessModel : RdBindableBase
  {
    protected readonly RdCall<int, int> _DeclaringType;
    
    public IRdCall<int, int> DeclaringType
    {
      get
      {
        return _DeclaringType;
      }
    }
    
    protected RdProvidedMemberProcessModel (RdCall<int, int> declaringType)
    {
      if (declaringType == null) throw new ArgumentNullException("declaringType");
      _DeclaringType = declaringType;
      // Registering the call under a name in BindableChildren makes it a child of this object, so
      // it is bound together with the parent.
      BindableChildren.Add(new KeyValuePair<string, object>(@"declaringType", _DeclaringType));
    }
    
    public static CtxReadDelegate<RdProvidedMemberProcessModel> Read = Polymorphic<RdProvidedMemberProcessModel>.ReadAbstract(RdProvidedMemberProcessModel_Unknown.Read);
    
    public static CtxWriteDelegate<RdProvidedMemberProcessModel> Write = Polymorphic<RdProvidedMemberProcessModel>.Write;
  }
}
