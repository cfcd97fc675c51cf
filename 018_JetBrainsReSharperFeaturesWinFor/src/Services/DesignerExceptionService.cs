using System;

using JetBrains.Collections.Viewable;
using JetBrains.Rd.Base;
using JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services
{
  /// <summary>
  /// Reports designer errors through a viewable property. Each call replaces the previous value.
  /// </summary>
  public class DesignerExceptionService
  {
    private readonly IViewableProperty<ExternalException> myDesignerModelErrorMessage;

    public DesignerExceptionService(IViewableProperty<ExternalException> designerModelErrorMessage)
    {
      myDesignerModelErrorMessage = designerModelErrorMessage;
    }

    /// <summary>
    /// Publishes the given error so that it is sent to the rd backend.
    /// </summary>
    /// <param name="externalException">Describes the error that the IDE should show.</param>
    public void ProcessException(ExternalException externalException)
    {
      myDesignerModelErrorMessage.Value = externalException;
    }

#pragma warning disable 1591
    /// <summary>
    /// Wraps any exception, sending its message together with its full printed text and a default
    /// presentation.
    /// </summary>
    public void ProcessException(Exception externalException)
#pragma warning restore 1591
    {
      myDesignerModelErrorMessage.Value = new ExternalException(
          externalException.Message,
          externalException.PrintToString(),
          default(ExceptionPresentation));
    }
  }
}
