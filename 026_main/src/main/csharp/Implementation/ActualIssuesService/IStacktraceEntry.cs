/*
 * Plain value that identifies one stack entry by module name and MVID plus method name and a
 * 64-bit method hash.
 */
using System;
using DPA.Plugin.Model;

namespace DPA.Plugin.Implementation.ActualIssuesService
{
  public struct StacktraceEntry
  {
    public string ModuleName;
    public Guid ModuleMVID;
    public string MethodName;
    public long MethodHash;
  }
}
