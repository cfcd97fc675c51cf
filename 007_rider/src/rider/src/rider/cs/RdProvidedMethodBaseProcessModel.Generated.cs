/*
 * Extends the remote member object with two more int-keyed calls, one answering an array of
 * RdProvidedParameterInfo and one an array of ints, beside the inherited DeclaringType call. All
 * three are readonly fields set at construction and exposed only as IRdCall, so callers cannot
 * replace them. Read and Write go through Polymorphic, with the _Unknown reader passed to
 * ReadAbstract.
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
  /// <p>Common interface for all RdProvidedMethodBaseInfo_Xxx called by Rider backend</p>
  /// </summary>
  public abstract class RdProvidedMethodBaseProcessModel : RdProvidedMemberProcessModel
  {
    protected readonly RdCall<int, RdProvidedParameterInfo[]> _GetParameters;
    protected readonly RdCall<int, int[]> _GetGenericArguments;
    
    public IRdCall<int, RdProvidedParameterInfo[]> GetParameters
    {
      get
      {
        return _GetParameters;
      }
    }
    
    public IRdCall<int, int[]> GetGenericArguments
    {
      get
      {
        return _GetGenericArguments;
      }
    }
    
    /// <summary>
    /// The base constructor runs first and has already checked and registered declaringType. The
    /// null checks here run before any field is set, so a failed construction registers neither new
    /// call.
    /// </summary>
    protected RdProvidedMethodBaseProcessModel (RdCall<int, RdProvidedParameterInfo[]> getParameters, RdCall<int, int[]> getGenericArguments, RdCall<int, int> declaringType) : base(declaringType)
    {
      if (getParameters == null) throw new ArgumentNullException("getParameters");
      if (getGenericArguments == null) throw new ArgumentNullException("getGenericArguments");
      _GetParameters = getParameters;
      _GetGenericArguments = getGenericArguments;
      // Each call is added to BindableChildren under its own name, after the inherited
      // declaringType entry.
      BindableChildren.Add(new KeyValuePair<string, object>(@"getParameters", _GetParameters));
      BindableChildren.Add(new KeyValuePair<string, object>(@"getGenericArguments", _GetGenericArguments));
    }
    
    public static CtxReadDelegate<RdProvidedMethodBaseProcessModel> Read = Polymorphic<RdProvidedMethodBaseProcessModel>.ReadAbstract(RdProvidedMethodBaseProcessModel_Unknown.Read);
    
    public static CtxWriteDelegate<RdProvidedMethodBaseProcessModel> Write = Polymorphic<RdProvidedMethodBaseProcessModel>.Write;
  }
}
