/*
 * Starts the hot reload agent inside the app. It checks compatibility and creates the provider,
 * then on a dedicated single-thread scheduler picks a reachable host address and opens an Rd
 * socket client bound to a HotReloadAgentModel. Reload requests go to the provider, and Shutdown
 * terminates the shared lifetime and stops tracking. Without a provider, the agent still connects
 * so it can report the error, then terminates. The Log helpers write through the debugger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using JetBrains.Collections.Viewable;
using JetBrains.Core;
using JetBrains.Diagnostics;
using JetBrains.Diagnostics.Internal;
using JetBrains.HotReloadAgent.XamarinForms;
using JetBrains.Lifetimes;
using JetBrains.Rd;
using JetBrains.Rd.Impl;
using JetBrains.Rider.Model.HotReloadAgentModel;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Application = Xamarin.Forms.Application;
using ResourceDictionary = Xamarin.Forms.ResourceDictionary;

namespace JetBrains.HotReloadAgent
{
  public static class HotReloadAgent
  {
    private const string Name = "HotReloadAgent";

    /// <summary>
    /// Returns the file locations of the assemblies that define Lifetime, Protocol and the model.
    /// </summary>
    public static IEnumerable<string> GetDependencyAssemblies()
    {
      yield return typeof(Lifetime).Assembly.Location;
      yield return typeof(Protocol).Assembly.Location;
      yield return typeof(HotReloadAgentModel).Assembly.Location;
    }

    /// <summary>
    /// Returns true once setup is queued; connection and later errors happen on the dispatcher
    /// thread and do not change the result. It returns false only if something before or during
    /// queuing throws; CreateProvider failures are instead turned into compatibilityError.
    /// </summary>
    public static bool Create(int port, string hostAddresses)
    {
      Log($"Starting agent...");
      Log($"CurrentDirectory='{Environment.CurrentDirectory}'");

      // Runs before any Rd objects are created, so their logging goes through the null factory.
      NullLoggerFactory.Enable();

      try
      {
        var factory = GetHotReloadProviderFactory();
        var compatibilityError = factory.CheckCompatibility();
        IHotReloadProvider provider;
        // A compatibility failure does not stop setup: the provider stays null and the error is
        // sent to the host once it initializes.
        if (compatibilityError != null)
        {
          provider = null;
        }
        else
        {
          try
          {
            provider = factory.CreateProvider();
          }
          catch (Exception e)
          {
            compatibilityError = e.Message;
            provider = null;
          }
        }

        if (compatibilityError != null)
        {
          LogError($"Unable to start HotReload: {compatibilityError}");
        }

        // Terminating this definition ends the socket client, protocol and subscriptions created
        // with its lifetime.
        var lifetimeDefinition = Lifetime.Define(Lifetime.Eternal);
        var lifetime = lifetimeDefinition.Lifetime;

        Log("Create dispatcher...");

        var dispatcher = SingleThreadScheduler.RunOnSeparateThread(lifetime, Name);
        // All network work runs on the dispatcher thread, so Create does not wait for a
        // connection.
        dispatcher.Queue(() =>
        {
          var ip = GetIPAddress(factory, hostAddresses, port);

          var model = StartProtocol(lifetime, dispatcher, ip, port, initializedModel =>
          {
            if (provider != null)
            {
              Log("Initialized");
            }
            else
            {
              Log("Terminate HotReload session...");
              // The error is sent to the host before the lifetime ends, since termination tears
              // down the connection used to send it.
              initializedModel.Message.Fire(
                new RdHotReloadMessage(RdHotReloadMessageLevel.Error, "Unable to start HotReload",
                  compatibilityError ?? "Unknown error"));
              lifetimeDefinition.Terminate();
            }
          });

          MessageSender sender = new MessageSender(model);
          provider?.Init(sender);

          // With no provider, requests are ignored.
          model.Reload.Advise(lifetime, request =>
          {
            if (provider == null)
              return;
            
            Log($"Reload request for {request.AssemblyName}: '{request.RelativePath}'");
            if (!provider.Reload(request))
            {
              model.Message.Fire(new RdHotReloadMessage(RdHotReloadMessageLevel.Warning,
                "HotReload was not able to apply changes",
                $"Unable to reload '{request.RelativePath}', see Debug View for details"));
            }
          });

          model.Shutdown.Advise(lifetime, _ =>
          {
            if (provider == null)
              return;
            
            Log("Shutdown...");
            lifetimeDefinition.Terminate();
            // Tracking stops after the lifetime ends, once the connection no longer delivers
            // requests.
            XamlResourceProvider.StopTracking();
          });
        });
      }
      catch (Exception e)
      {
        Log(e);
        return false;
      }

      return true;
    }

    private static IHotReloadProviderFactory GetHotReloadProviderFactory()
    {
      return new XamarinFormsProviderFactory();
    }

    /// <summary>
    /// Builds a client socket wire to ip:port, a protocol with client-side identities, and the
    /// model bound to both. It returns before any connection exists, and onReady runs each time the
    /// host fires Initialize.
    /// </summary>
    private static HotReloadAgentModel StartProtocol(Lifetime lifetime, IScheduler dispatcher, IPAddress ip, int port,
      Action<HotReloadAgentModel> onReady)
    {
      Log($"Create socket client {ip}:{port}...");

      var clientSocket = new SocketWire.Client(lifetime, dispatcher, new IPEndPoint(ip, port), Name);
      Log("Create protocol...");

      var protocol = new Protocol(Name,
        new Serializers(),
        new Identities(IdKind.Client), dispatcher,
        clientSocket, lifetime);

      var model = new HotReloadAgentModel(lifetime, protocol);

      model.Initialize.Advise(lifetime, () => onReady(model));

      Log($"Waiting for connection...");
      return model;
    }

    private static IPAddress GetIPAddress(IHotReloadProviderFactory factory, string hostAddresses, int port)
    {
      var addresses = new List<IPAddress>();

      var rawkitAddress = factory.GetHostAddress();
      if (rawkitAddress != null)
      {
        addresses.Add(rawkitAddress);
      }

      var splitted = hostAddresses.Split(';');
      foreach (var address in splitted)
      {
        if (IPAddress.TryParse(address, out var ip))
        {
          addresses.Add(ip);
        }
      }

      foreach (var address in addresses)
      {
        Log($"Check connection to {address}...");

        try
        {
          // The probe socket only tests reachability and is disposed right after; the real
          // connection is made later by SocketWire.
          using (var testSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
          {
            var conn = testSocket.BeginConnect(address, port, null, null);
            // The wait's result is ignored; Connected decides whether the address counts as
            // reachable.
            conn.AsyncWaitHandle.WaitOne(500, true);
            if (testSocket.Connected)
            {
              testSocket.EndConnect(conn);
              Log($"Use IP address {address}");
              return address;
            }
          }

          Log($"Skip IP address {address}: unreachable");
        }
        catch (Exception e)
        {
          Log(e);
        }
      }

      Log("Use default IP address 127.0.0.1");
      return IPAddress.Parse("127.0.0.1");
    }

    public static void LogWarning(string message)
    {
      Log($"WARNING: {message}");
    }
    
    public static void LogError(string message)
    {
      Log($"ERROR: {message}");
    }

    /// <summary>
    /// Recurses through the chain of inner exceptions, writing one line each, outermost first.
    /// </summary>
    public static void Log(Exception ex)
    {
      Log($"ERROR: {ex.Message} [{ex.GetType().Name}]");
      if (ex.InnerException != null)
      {
        Log(ex.InnerException);
      }
    }

    public static void Log(string message)
    {
      // Writes at level 1 under the agent's name as category; the output is visible only to an
      // attached debugger.
      System.Diagnostics.Debugger.Log(1, Name, $"{message}\n");
    }
  }

  /// <summary>
  /// Gives the provider a way to send user-visible messages through the model without exposing the
  /// rest of it.
  /// </summary>
  public class MessageSender
  {
    private readonly HotReloadAgentModel myModel;

    public MessageSender(HotReloadAgentModel model)
    {
      myModel = model;
    }
    
    public void Message(RdHotReloadMessage message)
    {
      myModel.Message.Fire(message);
    }
  }
}
