// Stand-in for the platform's progress and background tasks (JetBrains.Application.Progress, .UI.Progress): a task that
// runs with a progress indicator (the IDE shows it in a dialog; here it runs at once, on the calling thread, and its
// progress goes to the log).
using System;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Application.Progress
{
  public interface IProgressIndicator : IDisposable
  {
    void Start(int units);
    IProgressIndicator CreateSubProgress();
    string CurrentItemText { get; set; }
  }

  /// <summary>What a progress shows: its task's name and the item worked on.</summary>
  public interface IProgressIndicatorModel
  {
    string TaskName { get; }
    string CurrentItemText { get; }
  }

  /// <summary>A progress indicator that shows nothing.</summary>
  public sealed class NullProgressIndicator : IProgressIndicator
  {
    public static readonly IProgressIndicator Instance = new NullProgressIndicator();

    public static IProgressIndicator Create() => new NullProgressIndicator();

    public void Start(int units) { }
    public IProgressIndicator CreateSubProgress() => new NullProgressIndicator();
    public string CurrentItemText { get; set; }
    public void Dispose() { }
  }

  public sealed class ProgressIndicator : IProgressIndicator
  {
    private readonly string myName;
    private string myText;

    public ProgressIndicator(string name) { myName = name; }

    public void Start(int units) { }
    public IProgressIndicator CreateSubProgress() => new ProgressIndicator(myName);

    public string CurrentItemText
    {
      get => myText;
      set { myText = value; Logger.GetLogger(typeof(ProgressIndicator)).Verbose(myName + ": " + value); }
    }

    public void Dispose() { }
  }
}

namespace JetBrains.Application.UI.Progress
{
  using JetBrains.Application.Progress;

  public enum TaskCancelable { No, Yes }

  public enum TaskThreadAffinity { MainThread, SeparateThread }

  public interface ITaskExecutor
  {
    bool ExecuteTask(string title, TaskCancelable cancelable, Action<IProgressIndicator> task);
  }

  [ShellComponent]
  public class UITaskExecutor
  {
    public ITaskExecutor FreeThreaded { get; } = new Executor(false);

    /// <summary>Runs a task on the calling thread, or on a thread of its own (the caller waiting for it).</summary>
    protected sealed class Executor : ITaskExecutor
    {
      private readonly bool mySeparateThread;

      public Executor(bool separateThread) { mySeparateThread = separateThread; }

      public bool ExecuteTask(string title, TaskCancelable cancelable, Action<IProgressIndicator> task)
      {
        if (mySeparateThread) System.Threading.Tasks.Task.Factory.StartNew(() => task(new ProgressIndicator(title)),
          System.Threading.Tasks.TaskCreationOptions.LongRunning).Wait();
        else task(new ProgressIndicator(title));
        return true;
      }
    }
  }

  /// <summary>The task executor that runs each task where the caller asks.</summary>
  [ShellComponent]
  public class UITaskExecutorSwitchingImplementation : UITaskExecutor
  {
    public ITaskExecutor CreateExecutor(TaskThreadAffinity affinity, object owner) => new Executor(affinity == TaskThreadAffinity.SeparateThread);
  }
}

namespace JetBrains.Util
{
  /// <summary>The IDE's message boxes: here the message goes to the log.</summary>
  public static class MessageBox
  {
    public static void ShowExclamation(string message, string caption) =>
      Logger.GetLogger(typeof(MessageBox)).Warn(caption + ": " + message);

    public static void ShowInfo(string message, string caption) => Console.WriteLine(caption + ": " + message);

    public static void ShowError(string message, string caption) =>
      Logger.GetLogger(typeof(MessageBox)).Error(caption + ": " + message);

    /// <summary>The answer the user gives to a question: yes, unless the one who plays the user says otherwise.</summary>
    public static Func<string, string, bool> YesNoAnswer { get; set; } = (message, caption) => true;

    public static bool ShowYesNo(string message, string caption)
    {
      var answer = YesNoAnswer(message, caption);
      Console.WriteLine("Question: " + message + (answer ? " Yes" : " No"));
      return answer;
    }
  }
}
