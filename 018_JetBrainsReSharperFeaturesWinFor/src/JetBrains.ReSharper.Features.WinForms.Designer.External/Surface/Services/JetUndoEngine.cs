/*
 * Keeps the designer's undo units in its own undo and redo stacks rather than the base engine's,
 * and only while EnableUndoRedo is set. TryUndo moves the newest unit to the redo stack and
 * TryRedo moves it back; both do nothing when their stack is empty or undo is disabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services
{
  public class JetUndoEngine : UndoEngine
  {
    private readonly Stack<UndoUnit> myUndoStack = new Stack<UndoUnit>();
    private readonly Stack<UndoUnit> myRedoStack = new Stack<UndoUnit>();

    public JetUndoEngine(IServiceProvider provider) : base(provider)
    {
    }

    public bool EnableUndoRedo { get; set; }

    private bool EnableUndo => myUndoStack.Count > 0 && EnableUndoRedo;

    private bool EnableRedo => myRedoStack.Count > 0 && EnableUndoRedo;

    public void TryUndo()
    {
      if (!EnableUndo)
        return;
      var undoUnit = myUndoStack.Pop();
      undoUnit.Undo();
      myRedoStack.Push(undoUnit);
    }

    public void TryRedo()
    {
      if (!EnableRedo)
        return;
      var undoUnit = myRedoStack.Pop();
      undoUnit.Undo();
      myUndoStack.Push(undoUnit);
    }

    protected override void AddUndoUnit(UndoUnit unit)
    {
      // Units arriving while disabled are dropped, not queued.
      if (!EnableUndoRedo)
        return;
      myUndoStack.Push(unit);
    }
  }
}
