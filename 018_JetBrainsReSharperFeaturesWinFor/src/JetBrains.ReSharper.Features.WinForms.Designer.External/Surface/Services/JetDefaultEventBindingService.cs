/*
 * Serves the designer's event-binding requests by passing most calls to a JetEventBindingService
 * built over the same surface and handler list, handling only the request to show an event's
 * handler code itself. That request reads the handler name bound to the event. It then either
 * records a new handler and fires the generate signal, or fires the show signal for a handler
 * already listed. The handler list is shared with the inner service, so a handler added here takes
 * part in its unique-name and compatible-method lookups.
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
  public class JetDefaultEventBindingService : IEventBindingService
  {
    [NotNull] private readonly DesignSurface mySurface;
    [NotNull] private readonly IViewableList<HandlerDefinition> myExistingHandlers;
    [NotNull] private readonly ISignal<HandlerDefinition> myGenerateHandler;
    [NotNull] private readonly ISignal<HandlerDefinition> myShowHandler;
    [NotNull] private readonly IEventBindingService myDefaultEventBindingService;

    public JetDefaultEventBindingService([NotNull] DesignSurface surface,
                                         [NotNull] IViewableList<HandlerDefinition> existingHandlers,
                                         [NotNull] ISignal<HandlerDefinition> generateHandler,
                                         [NotNull] ISignal<HandlerDefinition> showHandler,
                                         [NotNull] ILogger logger)
    {
      mySurface = surface;
      myExistingHandlers = existingHandlers;
      myGenerateHandler = generateHandler;
      myShowHandler = showHandler;

      myDefaultEventBindingService = new JetEventBindingService(surface, existingHandlers);
    }

    public string CreateUniqueMethodName(IComponent component, EventDescriptor e)
    {
      return myDefaultEventBindingService.CreateUniqueMethodName(component, e);
    }

    public ICollection GetCompatibleMethods(EventDescriptor e)
    {
      return myDefaultEventBindingService.GetCompatibleMethods(e);
    }

    public EventDescriptor GetEvent(PropertyDescriptor property)
    {
      return myDefaultEventBindingService.GetEvent(property);
    }

    public PropertyDescriptorCollection GetEventProperties(EventDescriptorCollection events)
    {
      return myDefaultEventBindingService.GetEventProperties(events);
    }

    public PropertyDescriptor GetEventProperty(EventDescriptor e)
    {
      return myDefaultEventBindingService.GetEventProperty(e);
    }

    public bool ShowCode()
    {
      return myDefaultEventBindingService.ShowCode();
    }

    public bool ShowCode(int lineNumber)
    {
      return myDefaultEventBindingService.ShowCode(lineNumber);
    }

    public bool ShowCode(IComponent component, EventDescriptor e)
    {
      // The event property's value for this component is the name of the method bound to the
      // event, or null when none is bound.
      var methodName = (string) myDefaultEventBindingService.GetEventProperty(e).GetValue(component);
      // Nothing is shown or generated before the surface has loaded or when no handler is bound;
      // false tells the caller the code was not shown.
      if (!mySurface.IsLoaded || methodName == null)
        return false;
      // Matching is by name only, so a listed handler with a different signature still counts as
      // existing and is only shown.
      var existingHandler = myExistingHandlers.FirstOrDefault(handler => handler.Name.Equals(methodName));
      var eventParameters = e.GetEventParameters().ToList();
      var handlerDefinition = new HandlerDefinition(methodName, eventParameters.ToArray());
      if (existingHandler == null)
      {
        // Adding before firing means a later name request for the same event sees this handler and
        // picks the next suffix.
        myExistingHandlers.Add(handlerDefinition);
        myGenerateHandler.Fire(handlerDefinition);
      }
      else
        myShowHandler.Fire(handlerDefinition);
      return true;
    }
  }
}
