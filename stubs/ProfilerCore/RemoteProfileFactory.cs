// Stand-in for the profiler core's remote-control client: text lines to and from a core listening on a loopback port.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace JetBrains.Profiler.Windows.RemoteApi
{
  public static class RemoteProfileFactory
  {
    // Sends `Start [name]`, `Stop <modes>` and `Close`; the core sends `State <state>` and `Alert <severity> <message>`.
    public static IRemoteProfile Create(RemoteProfileMode mode, IRemoteProfileCallbacks callbacks, int port)
    {
      var client = new TcpClient();
      client.Connect(IPAddress.Loopback, port);
      var profile = new RemoteProfile(client, callbacks);
      if (callbacks.Accept(profile))
        new Thread(profile.Read) { IsBackground = true, Name = "Profiler core " + mode }.Start();
      else
        profile.Close();
      return profile;
    }

    private sealed class RemoteProfile : IRemoteProfile, IMeasureCoreRemoteProfile, IAcceptParameters
    {
      private readonly TcpClient myClient;
      private readonly IRemoteProfileCallbacks myCallbacks;
      private readonly StreamWriter myWriter;

      public RemoteProfile(TcpClient client, IRemoteProfileCallbacks callbacks)
      {
        myClient = client;
        myCallbacks = callbacks;
        myWriter = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
      }

      public void Start(string name) => Send(name == null ? "Start" : "Start " + name);

      public void Stop(MeasureStopMode mode) => Send("Stop " + mode);

      public void Close()
      {
        Send("Close");
        myClient.Close();
      }

      private void Send(string line)
      {
        lock (myWriter)
          myWriter.WriteLine(line);
      }

      public void Read()
      {
        try
        {
          var reader = new StreamReader(myClient.GetStream(), Encoding.UTF8);
          for (string line; (line = reader.ReadLine()) != null;)
          {
            var words = line.Split(new[] { ' ' }, 3);
            if (words[0] == "State")
              myCallbacks.StateChanged((CoreRemoteProfileState) Enum.Parse(typeof(CoreRemoteProfileState), words[1]), this);
            else if (words[0] == "Alert")
              myCallbacks.Alert(new AlertArgs((AlertSeverity) Enum.Parse(typeof(AlertSeverity), words[1]), words[2]), this);
          }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
          // the collector closed the connection
        }
      }
    }
  }
}
