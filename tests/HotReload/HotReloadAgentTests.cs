using System;
using System.Collections.Concurrent;
using System.Threading;
using JetBrains.Collections.Viewable;
using JetBrains.Core;
using JetBrains.Lifetimes;
using JetBrains.Rd;
using JetBrains.Rd.Impl;
using JetBrains.Rider.Model.HotReloadAgentModel;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using Agent = JetBrains.HotReloadAgent.HotReloadAgent;

namespace Tests.HotReload
{
  /// <summary>
  /// Rider's side of the hot reload session: it listens on loopback and binds the model; the agent, started in the app
  /// the way the debugger starts it, connects to it.
  /// </summary>
  public sealed class HotReloadAgentTests : IDisposable
  {
    /// <summary>
    /// This must match the XamlResourceId and XamlFilePath of ReloadablePage, so that a reload
    /// request resolves to that page.
    /// </summary>
    private const string PagePath = "HotReload/ReloadablePage.xaml";
    private static readonly TimeSpan ourTimeout = TimeSpan.FromMinutes(1);

    private readonly LifetimeDefinition myRider = new LifetimeDefinition();
    private readonly HotReloadAgentModel myModel;
    private readonly BlockingCollection<RdHotReloadMessage> myMessages = new BlockingCollection<RdHotReloadMessage>();

    /// <summary>
    /// Message is advised before the agent is created, so no early message is lost. Initialize is
    /// fired only after the agent has connected on loopback.
    /// </summary>
    public HotReloadAgentTests()
    {
      var lifetime = myRider.Lifetime;
      var scheduler = SingleThreadScheduler.RunOnSeparateThread(lifetime, "Rider");
      var wire = new SocketWire.Server(lifetime, scheduler, null, "Rider");
      myModel = new HotReloadAgentModel(lifetime,
        new Protocol("Rider", new Serializers(), new Identities(IdKind.Server), scheduler, wire, lifetime));
      myModel.Message.Advise(lifetime, myMessages.Add);
      Assert.True(Agent.Create(wire.Port, "127.0.0.1"));
      myModel.Initialize.Fire(Unit.Instance);
    }

    [Fact]
    public void ReloadRequestMakesTheLivePageLoadTheNewXaml()
    {
      var page = new ReloadablePage();
      Assert.Equal("Built in", page.Title);

      Reload(page, "<ContentPage xmlns='http://xamarin.com/schemas/2014/forms' Title='Edited'><Label Text='Hot' /></ContentPage>");

      Assert.Equal("Edited", page.Title);
      Assert.Equal("Hot", ((Label) page.Content).Text);
      // the agent fades the page back in after Appearing: wait for that fade's end
      Assert.True(SpinWait.SpinUntil(() => page.Opacity == 1.0, ourTimeout));
      // A successful reload posts no message.
      Assert.Empty(myMessages);
    }

    [Fact]
    public void XamlThatFailsToLoadComesBackAsAnErrorMessage()
    {
      var page = new ReloadablePage();

      // The Label is never closed, so this XAML cannot load.
      Reload(page, "<ContentPage xmlns='http://xamarin.com/schemas/2014/forms' Title='Broken'><Label Text='Hot'></ContentPage>");

      Assert.True(myMessages.TryTake(out var message, ourTimeout));
      Assert.Equal(RdHotReloadMessageLevel.Error, message.Level);
      Assert.Equal("HotReload was not able to reload page", message.Title);
    }

    /// <summary>
    /// The Appearing handler is attached before the request is fired, so the Appearing raised by
    /// the reload is not missed.
    /// </summary>
    private void Reload(Page page, string xaml)
    {
      using var reloaded = new ManualResetEventSlim();
      page.Appearing += (sender, args) => reloaded.Set();
      myModel.Reload.Fire(new RdHotReloadRequest(PagePath, typeof(ReloadablePage).Assembly.GetName().Name, xaml));
      Assert.True(reloaded.Wait(ourTimeout));
    }

    /// <summary>
    /// Shutdown goes first. The test then waits until the agent has cleared the static
    /// ResourceLoader.ResourceProvider2, so the next test starts without it, and only then ends
    /// Rider's lifetime.
    /// </summary>
    public void Dispose()
    {
      myModel.Shutdown.Fire(Unit.Instance);
      SpinWait.SpinUntil(() => ResourceLoader.ResourceProvider2 == null, ourTimeout);
      myRider.Terminate();
    }
  }
}
