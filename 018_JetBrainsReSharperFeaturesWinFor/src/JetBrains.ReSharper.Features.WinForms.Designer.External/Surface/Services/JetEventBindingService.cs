/*
 * Supplies the base event-binding service with handler names and compatible methods taken from a
 * viewable list of handlers, not from source code. Every request to show code is answered true
 * without doing anything here.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model;
using JetBrains.Util;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services
{
  public class JetEventBindingService : EventBindingService
  {
    [NotNull] private readonly IViewableList<HandlerDefinition> myExistingHandlers;

    public JetEventBindingService([NotNull] DesignSurface surface, [NotNull] IViewableList<HandlerDefinition> existingHandlers) : base(surface)
    {
      myExistingHandlers = existingHandlers;
    }

    /// <summary>
    /// Builds Site.Name_EventName and adds _1, _2 and so on while that name is taken by a listed
    /// handler with an equivalent parameter list; for a button1 Click event with button1_Click and
    /// button1_Click_1 listed, it returns button1_Click_2.
    /// </summary>
    protected override string CreateUniqueMethodName(IComponent component, EventDescriptor e)
    {
      // A component without a site name cannot be named, so this throws ArgumentException.
      if (component.Site?.Name == null)
        throw new ArgumentException("Failed to create unique name. Incorrect component.");

      var descriptorParameters = e.GetEventParameters().ToArray();

      var existingMethodNames =
        myExistingHandlers
          .Where(handler => handler.Parameters.IsEquivalentTo(descriptorParameters))
          .Select(handler => handler.Name)
          .ToArray();

      var name = $"{component.Site.Name}_{e.Name}";
      var uniqueName = name;

      int index = 1;
      while (existingMethodNames.Contains(uniqueName))
        uniqueName = string.Format("{0}_{1}", name, index++);

      return uniqueName;
    }

    protected override ICollection GetCompatibleMethods(EventDescriptor e)
    {
      var descriptorParameters = e.GetEventParameters();
      return myExistingHandlers
        .Where(handler => handler.Parameters.EqualEnumerables(descriptorParameters))
        .Select(handler => handler.Name)
        .ToList();
    }

    protected override bool ShowCode() => true;

    protected override bool ShowCode(int lineNumber)
    {
      return true;
    }

    protected override bool ShowCode(IComponent component, EventDescriptor e, string methodName)
    {
      return true;
    }
  }
}
