/*
 * Maps keys to actions on designer services. AddBinding stores a handler that fetches the service
 * of type T from the provider only when the key is handled. HandleKey runs the handler bound to a
 * key and does nothing for an unbound key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Windows.Forms;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Keyboard
{
  public class JetKeyboardService : IDesignerKeyboardService
  {
    private readonly IServiceProvider myProvider;
    private readonly Dictionary<Keys, Action> myKeyboardHandlers = new Dictionary<Keys, Action>();


    public JetKeyboardService(IServiceProvider serviceProvider)
    {
      myProvider = serviceProvider;
    }

    public void AddBinding<T>(Keys keyCode, Action<T> action) where T : class
    {
      Action keyHandler = () =>
      {
        var toolboxService = myProvider.GetService<T>();
        action.Invoke(toolboxService);
      };
      // Indexer assignment, so binding the same key again replaces its earlier handler.
      myKeyboardHandlers[keyCode] = keyHandler;
    }

    public void HandleKey(Keys keyCode)
    {
      if (myKeyboardHandlers.TryGetValue(keyCode, out var action))
      {
        action.Invoke();
      }
    }
  }
}
