/*
 * Runs a TCP trace server: any thread calls Add to queue a format string and its arguments into a
 * bounded ring buffer, and one low-priority background thread accepts clients, drains that buffer
 * in batches and sends them to every connected client. Each line shows a wall-clock time, the
 * milliseconds since construction and the calling thread id, followed by the formatted message.
 * The constructor starts the listener and the thread. Dispose stops the listener, interrupts the
 * buffer and the thread, then waits for the thread to exit. When the buffer overflows, a single
 * "Full!" marker item is queued to show that messages were lost.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NLog;

namespace OBNELIN.SPICE3.Driver
{
  /// <summary>
  /// TCP-Server that can be used by any component of the application to
  /// debug/trace/analyse data.
  /// </summary>
  public class PerformanceTrace : IDisposable
  {
    static readonly Logger _log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Most recent created instance of a <see cref="PerformanceTrace"/>.
    /// May not exist! Use with care!
    /// </summary>
    public static PerformanceTrace Instance;
    
    readonly RingBuffer<Item> _elements;
    readonly TcpListener _server;
    readonly Thread _handleThread;
    readonly DateTime startTime = DateTime.Now;
    readonly long startTimestamp = Stopwatch.GetTimestamp();
    readonly int _returnBufferSize;
    /// <summary>
    /// Set to 1 when a TryWrite fails. The next Add takes the flag and first tries to queue the
    /// marker item.
    /// </summary>
    volatile int wasFull;

    // A tcp-listener that dumps all performance-events into if connected.
    public PerformanceTrace(int capacity, int port, int returnBufferSize = 32768)
    {
      _log.Warn("\"PerformanceTrace\" starting with port " + port + "!");
      _returnBufferSize = returnBufferSize;
      _elements = new RingBuffer<Item>(capacity);
      _server = new TcpListener(IPAddress.IPv6Any, port);
      // Turning off IPv6Only lets the IPv6-any socket also accept IPv4 connections.
      _server.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);

      _server.Start(3);

      _handleThread = new Thread(HandleThreadFunction);
      _handleThread.Name = nameof(PerformanceTrace);
      _handleThread.Priority = ThreadPriority.Lowest;
      _handleThread.Start();
    }

    public void Dispose()
    {
      _server.Stop();
#pragma warning disable CA1416
      _server.Server.Dispose();
#pragma warning restore CA1416 // Validate platform compatibility
      // Join makes Dispose return only after the thread has left its loop and disposed all clients
      // in its finally block.
      _elements.Interrupt();
      _handleThread.Interrupt();
      _handleThread.Join();
    }

    static Span<byte> StringBufferToUtf8(StringBuilder str, Span<byte> @out)
    {
      // Each chunk is encoded right after the bytes already written, with no new allocation. The
      // returned slice covers only the written bytes. A chunk that does not fit throws.
      int index = 0;
      foreach (var chunk in str.GetChunks())
      {
        if (!Encoding.UTF8.TryGetBytes(chunk.Span, @out[index..], out int written))
        {
          throw new InvalidDataException("String too big!");
        }
        index += written;
      }
      return @out[0..index];
    }

    private void HandleThreadFunction()
    {
      StringBuilder sb = new StringBuilder(_returnBufferSize + 4096);
      // Three bytes per character is the largest UTF-8 size for one UTF-16 code unit.
      byte[] stringBuffer = new byte[_returnBufferSize * 3];
      List<TcpClient> register = new List<TcpClient>();
      Item item = default;
      try
      {
        do
        {
          try
          {
            // Accept new connections
            if (_server.Pending())
            {
              try
              {
                TcpClient newClient = _server.AcceptTcpClient();
                newClient.GetStream().Write(
                  Encoding.UTF8.GetBytes(
                    "--------------------------------------------+---------------------------------------------------\r\n" +
                    "          Time             Delta   ThreadID | Message...\r\n" +
                    "--------------------------------------------+---------------------------------------------------\r\n"
                  )
                );
                register.Add(newClient);
              }
              catch (Exception e)
              {
                _log.Error(e);
              }
            }

            // Process entries...
            if (register.Any())
            {
              // Items are drained only while at least one client is connected. Otherwise they stay
              // queued, and Add starts failing once the buffer is full.
              while (!_elements.Empty)
              {
                sb.Clear();
                // fetch some items...
                do
                {
                  // A batch keeps growing until it holds at least _returnBufferSize characters,
                  // for example 32768 by default. A failed read ends the batch early.
                  if (!_elements.TryRead(out item, -1))
                    break;
                  // Adding the elapsed Stopwatch time to startTime gives each item's wall-clock
                  // time without reading the clock again.
                  var timeDelta = Stopwatch.GetElapsedTime(startTimestamp, item.Timestamp);
                  // Argument 2 (milliseconds) is printed before argument 1 (thread id), which
                  // matches the header order Time, Delta, ThreadID.
                  sb.AppendFormat("{0,14:HH:mm:ss.fff} {2,17:F3} {1,11} | ",
                                  startTime + timeDelta,
                                  item.ThreadID,
                                  timeDelta.TotalMilliseconds);
                  // A null Data becomes an empty array, so the marker item is formatted with no
                  // arguments.
                  sb.AppendFormat(item.Message, item.Data ?? Array.Empty<object>());
                  sb.Append("\r\n");
                }
                while (sb.Length < _returnBufferSize);
                // transform to byte-buffer..
                Span<byte> buffer = StringBufferToUtf8(sb, stringBuffer);

                // Walking backwards means that RemoveAt of a failed client does not skip the next
                // one.
                for (int i = register.Count - 1; i >= 0; i--)
                {
                  try
                  {
                    register[i].GetStream().Write(buffer);
                  }
                  catch (Exception ex)
                  {
                    _log.Warn(ex);
                    register[i].Dispose();
                    register.RemoveAt(i);
                  }
                }
              }
            }

            // wait...
            Thread.Sleep(30);
          }
          catch (ThreadInterruptedException) { return; }
          catch (OperationCanceledException) { return; }
          catch (ObjectDisposedException) { return; } // For when the PerformanceTrace gets dumped during runtime...
          catch (Exception ex)
          {
            _log.Error(ex);
          }
        }
        while (_server.Server.IsBound);
      }
      finally
      {
        foreach (var c in register)
        {
          c.Dispose();
        }
      }
    }

    /// <summary>
    /// Queues a message with its format arguments for sending to all connected clients.
    /// </summary>
    public void Add(string message, params object[] data)
    {
      // Exchange reads and clears the flag in one atomic step, so only one caller queues the
      // marker.
      if (Interlocked.Exchange(ref wasFull, 0) != 0)
      {
        if (!_elements.TryWrite(new Item {
            ThreadID = Environment.CurrentManagedThreadId,
            Timestamp = Stopwatch.GetTimestamp(),
            Message = "Full! Maybe some items may got lost.",
            Data = null,
        }))
        {
          // The buffer is still full, so the flag is restored and this message is dropped without
          // trying to queue it.
          wasFull = 1;
          return;
        }
      }
      if (!_elements.TryWrite(new Item {
          ThreadID = Environment.CurrentManagedThreadId,
          Timestamp = Stopwatch.GetTimestamp(),
          Message = message,
          Data = data,
        }))
      {
        wasFull = 1;
      }
    }

    record struct Item
    {
      public int ThreadID;
      public long Timestamp;
      public string Message;
      public object[] Data;
    }
  }
}
