/*
 * Drives a remote profiler core in step with VSTest test cases. Initialize reads the port, mode
 * and expected test count from the collector configuration, opens a remote profile with this
 * object as its callback target, and subscribes to test start and end events. StateChanged signals
 * when the profiler core is ready, and OnTestCaseStart waits for that signal before starting a
 * measurement. OnTestCaseEnd counts finished tests, and after the last one it destroys the
 * measurement and closes the profile.
 */
using System;
using System.Threading;
using System.Xml;
using JetBrains.Profiler.Windows.RemoteApi;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.DataCollection;

namespace JetBrains.Common.UnitTesting.VsTestDataCollectors
{
  [DataCollectorTypeUri(Uri)]
  [DataCollectorFriendlyName(FriendlyName)]
  public class ProfilerRemoteApiDataCollector : DataCollector, IRemoteProfileCallbacks
  {
    public const string Uri = "datacollector://JetBrains/Profiler/RemoteApiDataCollector/1.0";
    public const string FriendlyName = "JetBrainsProfiler_RemoteApiDataCollector";
    
    private const int WaitForRemoteCoreTimeoutSec = 15;
    
    public enum Mode
    {
      Coverage,
      Performance
    }

    private DataCollectionLogger myLogger;
    private DataCollectionEnvironmentContext myEnvironmentContext;
    /// <summary>
    /// Manual reset, so once it is set every later wait returns at once.
    /// </summary>
    private readonly ManualResetEvent myMeasureCoreRemoteProfileReady = new ManualResetEvent(false);
    
    private Mode myMode;
    private int myTestsCount;

    private IRemoteProfile myRemoteProfile;
    private IMeasureCoreRemoteProfile myMeasureCoreRemoteProfile;

    public override void Initialize(
      XmlElement configurationElement,
      DataCollectionEvents events, 
      DataCollectionSink dataSink,
      DataCollectionLogger logger,
      DataCollectionEnvironmentContext environmentContext)
    {
      try
      {
        myLogger = logger;
        myEnvironmentContext = environmentContext;
        
        // A missing node or a non-numeric value throws here and is only logged below, so the test
        // events are never subscribed.
        var remoteApiPort = int.Parse(configurationElement.SelectSingleNode("RemoteApiPort").InnerText);
        // The integer is cast without a range check: 0 is Coverage and 1 is Performance, and any
        // other value takes the non-coverage branches.
        myMode = (Mode) int.Parse(configurationElement.SelectSingleNode("Mode").InnerText);
        myTestsCount = int.Parse(configurationElement.SelectSingleNode("TestsCount").InnerText);
        
        myRemoteProfile = RemoteProfileFactory.Create(RemoteProfileMode.InstanceProfiling, this, remoteApiPort);
        
        events.TestCaseStart += OnTestCaseStart;
        events.TestCaseEnd += OnTestCaseEnd;
      }
      catch (Exception e)
      {
        logger.LogException(
          environmentContext.SessionDataCollectionContext,
          e,
          DataCollectorMessageLevel.Error);
      }
    }
    
    /// <summary>
    /// Accepts every request from the profiler.
    /// </summary>
    public bool Accept(IAcceptParameters parameters)
    {
      return true;
    }

    
    public void StateChanged(CoreRemoteProfileState state, ICoreRemoteProfile profile)
    {
      if (state == CoreRemoteProfileState.Initialized)
      {
        myMeasureCoreRemoteProfile = profile as IMeasureCoreRemoteProfile;
        // The event is set even when the cast yields null, and later calls then skip the
        // measurement through the null-conditional operator.
        myMeasureCoreRemoteProfileReady.Set();
      }
    }

    public void Alert(AlertArgs args, ICoreRemoteProfile profile)
    {
      if (args.Severity == AlertSeverity.Error)
        myLogger?.LogError(myEnvironmentContext.SessionDataCollectionContext, args.Message);
      else
        myLogger?.LogWarning(myEnvironmentContext.SessionDataCollectionContext, args.Message);
    }

    private void OnTestCaseStart(object sender, TestCaseStartEventArgs e)
    {
      // Child test cases are skipped, so only top-level tests start measurements and reduce the
      // count.
      if (e.IsChildTestCase)
        return;

      if (!myMeasureCoreRemoteProfileReady.WaitOne(TimeSpan.FromSeconds(WaitForRemoteCoreTimeoutSec)))
      {
        myLogger.LogError(e.Context, $"The remote profiler core failed to connect within a timeout ({WaitForRemoteCoreTimeoutSec} sec). {(myMode == Mode.Coverage ? "Coverage analysis" : "Profiling")} won't be performed");
        // Setting the event after a timeout keeps later tests from waiting another 15 seconds.
        myMeasureCoreRemoteProfileReady.Set();
      }
      
      // In coverage mode, the test's fully qualified name is passed to Start, while performance
      // mode passes null.
      if (myMode == Mode.Coverage)
        myMeasureCoreRemoteProfile?.Start(e.TestElement.FullyQualifiedName);
      else
        myMeasureCoreRemoteProfile?.Start(null);
    }

    private void OnTestCaseEnd(object sender, TestCaseEndEventArgs e)
    {
      if (e.IsChildTestCase)
        return;
      
      // With TestsCount 3, the first two ends leave 2 and 1, and the third reaches 0 and takes the
      // final branch.
      if (--myTestsCount > 0)
      {
        // Between tests, coverage mode starts a measurement named Auxiliary, while performance
        // mode stops collection.
        if (myMode == Mode.Coverage)
          myMeasureCoreRemoteProfile?.Start("Auxiliary");
        else
          myMeasureCoreRemoteProfile?.Stop(MeasureStopMode.Coverage | MeasureStopMode.Performance);
      }
      else
      {
        myMeasureCoreRemoteProfile?.Stop(MeasureStopMode.Destroy);
        myRemoteProfile?.Close();
      }
    }
  }
}
