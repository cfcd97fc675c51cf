/*
 * Turns an event's delegate signature into protocol parameter definitions by reflecting over the
 * delegate type's Invoke method, yielding each parameter's name with its full type name; for
 * System.EventHandler it yields (sender, System.Object) then (e, System.EventArgs).
 */
using System.Collections.Generic;
using System.ComponentModel;
using JetBrains.Annotations;
using JetBrains.Diagnostics;
using JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services
{
  public static class EventDescriptorExtensions
  {
    [NotNull]
    public static IEnumerable<ParameterDefinition> GetEventParameters(this EventDescriptor eventDescriptor)
    {
      var methodInfo = eventDescriptor.EventType.GetMethod("Invoke");
      // Because this is an iterator, both assertions fire only when the sequence is enumerated,
      // not when the method is called.
      foreach (var parameterInfo in Assertion.NotNull(methodInfo, "methodInfo != null").GetParameters())
        yield return new ParameterDefinition(parameterInfo.Name,
                                                     Assertion.NotNull(parameterInfo.ParameterType.FullName,
                                                                       "parameterInfo.ParameterType.Name != null"));
    }
  }
}
