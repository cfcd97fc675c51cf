/*
 * Pushes the designer process's window id to a shared viewable property, except when the
 * WINFORMS_DESIGNER_UNEMBEDDING_MODE environment variable has a non-empty value; in that case the
 * property keeps its previous value.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Util;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services
{
  public class JetWindowIdService
  {
    private readonly IViewableProperty<string> myProcessWindowId;

    public JetWindowIdService(IViewableProperty<string> processWindowId)
    {
      myProcessWindowId = processWindowId;
    }

    public void UpdateWindowId([CanBeNull] string id)
    {
      var unembeddingMode = Environment.GetEnvironmentVariable("WINFORMS_DESIGNER_UNEMBEDDING_MODE");
      if (!unembeddingMode.IsNullOrEmpty())
        return;
      myProcessWindowId.Value = id;
    }
  }
}
