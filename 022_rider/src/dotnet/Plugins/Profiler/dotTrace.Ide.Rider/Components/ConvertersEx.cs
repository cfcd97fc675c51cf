/*
 * Reset adapts a plain function into an Rd call handler. It replaces the endpoint's handler with
 * one that ignores the lifetime and wraps the function's result in an already successful task.
 */
using System;
using JetBrains.Lifetimes;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Tasks;

namespace JetBrains.DotTrace.Ide.Rider.Helpers
{
  using DataStructures.CallTree;
  using JetBrains.Rider.Model;
  using JetBrains.Common.Util.FormattedText;
  using JetBrains.Common.Timeline.Framework.Interface.Theming;

  public static class ConvertersEx
  {
    public static void Reset<TReq, TRes>(this RdCall<TReq, TRes> endpoint, Func<TReq, TRes> handler)
    {
      endpoint.Set((lf, req) => RdTask<TRes>.Successful(handler(req)));
    }
  }
}
