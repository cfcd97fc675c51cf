// Stand-in for Rd's TCP wire (JetBrains.Rd.Impl.SocketWire): a server listens (on loopback, port chosen by the OS when
// no end point is given), a client connects and retries until it gets through. A connection counts once both sides have
// said hello (a mere probe that connects and leaves is skipped); then what was sent before goes out in order, and every
// message is a length-prefixed frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using JetBrains.Collections.Viewable;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Serialization;

namespace JetBrains.Rd.Impl
{
  public static class SocketWire
  {
    public abstract class Base : IWire
    {
      private static readonly byte[] ourHello = Encoding.ASCII.GetBytes("rd-wire");

      private readonly MessageBroker myBroker = new MessageBroker();
      private readonly List<byte[]> myPending = new List<byte[]>();
      private readonly object myLock = new object();
      private Stream myStream;

      protected Base(Lifetime lifetime, string id)
      {
        Lifetime = lifetime;
        Id = id;
        lifetime.OnTermination(() =>
        {
          lock (myLock) myStream?.Dispose();
        });
      }

      protected Lifetime Lifetime { get; }
      protected string Id { get; }

      /// <summary>True while a connection whose peer said hello lasts.</summary>
      public ViewableProperty<bool> Connected { get; } = new ViewableProperty<bool>(false);

      public void Send(RdId id, Action<UnsafeWriter> writeMessage)
      {
        var writer = new UnsafeWriter();
        id.Write(writer);
        writeMessage(writer);
        var message = writer.ToArray();
        lock (myLock)
        {
          if (myStream == null)
          {
            myPending.Add(message);
            return;
          }
          try
          {
            WriteFrame(myStream, message);
          }
          catch (Exception e) when (e is IOException || e is ObjectDisposedException)
          {
            Log.GetLog(Id).Error(e, $"Wire {Id} lost a message");
          }
        }
      }

      public void Advise(Lifetime lifetime, IRdWireable entity) => myBroker.Advise(lifetime, entity);

      /// <summary>Serves one connection until it closes; returns false when the peer never said hello.</summary>
      protected bool Communicate(Socket socket)
      {
        var stream = new NetworkStream(socket, true);
        var saidHello = false;
        try
        {
          WriteFrame(stream, ourHello);
          if (!TryReadFrame(stream, out var hello) || !hello.SequenceEqual(ourHello)) return false;
          saidHello = true;
          lock (myLock)
          {
            if (Lifetime.IsNotAlive) return true;
            foreach (var message in myPending) WriteFrame(stream, message);
            myPending.Clear();
            myStream = stream;
          }
          Connected.Value = true;
          while (TryReadFrame(stream, out var message)) myBroker.Dispatch(message);
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
        {
          // the connection is gone
        }
        finally
        {
          lock (myLock)
            if (myStream == stream) myStream = null;
          stream.Dispose();
          if (saidHello) Connected.Value = false;
        }
        return saidHello;
      }

      protected void RunInBackground(ThreadStart loop) => new Thread(() =>
      {
        try
        {
          loop();
        }
        catch (Exception e)
        {
          if (Lifetime.IsAlive) Log.GetLog(Id).Error(e, $"Wire {Id} stopped");
        }
      }) { Name = "SocketWire " + Id, IsBackground = true }.Start();

      private static void WriteFrame(Stream stream, byte[] message)
      {
        stream.Write(BitConverter.GetBytes(message.Length), 0, 4);
        stream.Write(message, 0, message.Length);
        stream.Flush();
      }

      private static bool TryReadFrame(Stream stream, out byte[] message)
      {
        message = null;
        var length = new byte[4];
        if (!TryReadExactly(stream, length)) return false;
        message = new byte[BitConverter.ToInt32(length, 0)];
        return TryReadExactly(stream, message);
      }

      private static bool TryReadExactly(Stream stream, byte[] buffer)
      {
        for (var read = 0; read < buffer.Length;)
        {
          var count = stream.Read(buffer, read, buffer.Length - read);
          if (count == 0) return false;
          read += count;
        }
        return true;
      }
    }

    public class Server : Base
    {
      public Server(Lifetime lifetime, IScheduler scheduler, IPEndPoint endPoint, string id) : base(lifetime, id)
      {
        var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        listener.Bind(endPoint ?? new IPEndPoint(IPAddress.Loopback, 0));
        listener.Listen(1);
        Port = ((IPEndPoint) listener.LocalEndPoint).Port;
        lifetime.OnTermination(listener.Close);
        RunInBackground(() =>
        {
          while (lifetime.IsAlive) Communicate(listener.Accept());
        });
      }

      public int Port { get; }
    }

    public class Client : Base
    {
      public Client(Lifetime lifetime, IScheduler scheduler, int port, string id) : this(lifetime, scheduler, new IPEndPoint(IPAddress.Loopback, port), id) { }

      public Client(Lifetime lifetime, IScheduler scheduler, IPEndPoint endPoint, string id) : base(lifetime, id)
      {
        RunInBackground(() =>
        {
          while (lifetime.IsAlive)
          {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
              socket.Connect(endPoint);
            }
            catch (SocketException)
            {
              socket.Close();
              Thread.Sleep(100);
              continue;
            }
            if (!Communicate(socket)) Thread.Sleep(100);
          }
        });
      }
    }
  }
}
