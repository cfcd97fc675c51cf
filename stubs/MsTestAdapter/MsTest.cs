// Stand-in for the test runner's MSTest adapter (JetBrains.ReSharper.TestRunner.Adapters.MsTest, not here), as far as
// the UWP adapter uses it: the tasks of a run, the discoverer that reports the test methods of a container assembly
// (methods marked [TestMethod] in classes marked [TestClass], found by the attributes' names), the tasks made of
// vstest's test cases, and the run context that reports their start and end.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Diagnostics;
using JetBrains.ReSharper.TestRunner.Abstractions;
using JetBrains.ReSharper.TestRunner.Abstractions.Objects;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;

namespace JetBrains.ReSharper.TestRunner.Adapters.MsTest
{
  /// <summary>The tasks of a run by test id: those the IDE selected, and those made for the other tests found.</summary>
  public sealed class RemoteTaskDepot
  {
    private readonly Dictionary<string, RemoteTask> myTasks;

    public RemoteTaskDepot(RemoteTask[] tasks)
    {
      myTasks = (tasks ?? new RemoteTask[0]).ToDictionary(task => task.TestId);
    }

    public RemoteTask Get(string testId)
    {
      lock (myTasks)
      {
        if (!myTasks.TryGetValue(testId, out var task))
          myTasks[testId] = task = new RemoteTask { TestId = testId };
        return task;
      }
    }
  }

  public sealed class Discoverer
  {
    private readonly ITestDiscoverySink mySink;
    private readonly RemoteTaskDepot myDepot;

    public Discoverer(ITestDiscoverySink sink, RemoteTaskDepot depot)
    {
      mySink = sink;
      myDepot = depot;
    }

    public void ReportAll(TestRequest request)
    {
      var tasks = Assembly.LoadFrom(request.Container.Location).GetTypes()
        .Where(type => HasAttribute(type, "TestClassAttribute"))
        .SelectMany(type => type.GetMethods().Where(method => HasAttribute(method, "TestMethodAttribute"))
          .Select(method => myDepot.Get(type.FullName + "." + method.Name)))
        .ToArray();
      if (tasks.Any())
        mySink.TestsDiscovered(tasks);
    }

    private static bool HasAttribute(MemberInfo member, string name) =>
      member.GetCustomAttributesData().Any(attribute => attribute.AttributeType.Name == name);
  }

  public sealed class RemoteTaskBuilder
  {
    private readonly RemoteTaskDepot myDepot;
    private readonly ILogger myLogger;

    public RemoteTaskBuilder(RemoteTaskDepot depot, ILogger logger)
    {
      myDepot = depot;
      myLogger = logger;
    }

    public RemoteTask[] GetRemoteTasks(IEnumerable<TestCase> testCases)
    {
      var tasks = testCases.Select(testCase => myDepot.Get(testCase.FullyQualifiedName)).ToArray();
      myLogger.Debug(tasks.Length + " tests found");
      return tasks;
    }
  }

  public sealed class RunContext
  {
    private readonly RemoteTaskDepot myDepot;
    private readonly ITestExecutionSink mySink;
    private readonly HashSet<RemoteTask> myStarted = new HashSet<RemoteTask>();

    public RunContext(RemoteTaskDepot depot, ITestExecutionSink sink)
    {
      myDepot = depot;
      mySink = sink;
    }

    public TaskContext GetTask(TestCase testCase) => new TaskContext(this, myDepot.Get(testCase.FullyQualifiedName));

    public TaskContext GetTask(TestResult result) => GetTask(result.TestCase);

    public sealed class TaskContext
    {
      private readonly RunContext myContext;
      private readonly RemoteTask myTask;

      internal TaskContext(RunContext context, RemoteTask task)
      {
        myContext = context;
        myTask = task;
      }

      public void Starting()
      {
        lock (myContext.myStarted)
          if (!myContext.myStarted.Add(myTask)) return;
        myContext.mySink.TestStarting(myTask);
      }

      public void Finished(TestResult result)
      {
        Starting();
        myContext.mySink.TestFinished(myTask, result.Outcome.ToString(), result.ErrorMessage);
      }
    }
  }
}

namespace JetBrains.ReSharper.TestRunner.Adapters.MsTest.Extensions
{
  public static class TestMessageLevelExtensions
  {
    public static LoggingLevel ToLoggingLevel(this TestMessageLevel level) =>
      level == TestMessageLevel.Error ? LoggingLevel.ERROR : level == TestMessageLevel.Warning ? LoggingLevel.WARN : LoggingLevel.INFO;
  }
}
