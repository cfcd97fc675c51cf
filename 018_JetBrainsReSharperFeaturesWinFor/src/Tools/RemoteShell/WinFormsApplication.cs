/*
 * Adapts the WinForms message loop to IScheduler. The constructor installs a
 * WindowsFormsSynchronizationContext on the calling thread, Queue posts actions to it, and Run
 * starts the loop that executes them in order.
 */
using System;
using System.Windows.Forms;
using JetBrains.Collections.Viewable;
using JetBrains.Util;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External
{
  public class WinFormsApplication : IScheduler
  {
    private readonly WindowsFormsSynchronizationContext myWindowsFormsSynchronizationContext;
    public WinFormsApplication()
    {
      myWindowsFormsSynchronizationContext = new WindowsFormsSynchronizationContext();
      System.Threading.SynchronizationContext.SetSynchronizationContext(myWindowsFormsSynchronizationContext);
    }

    /// <summary>
    /// Post returns at once, and the action runs later on the loop's thread.
    /// </summary>
    public void Queue(Action action) => myWindowsFormsSynchronizationContext.Post(_ => action(), null);

    public bool IsActive => true;
    public bool OutOfOrderExecution => false;

    public void Run() => System.Windows.Forms.Application.Run();
  }
}
