using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.Driver;

/// <summary>
/// Sends data words to the axes of one scan head and collects their answers, which a background
/// thread reads from the head's device file into a bounded queue.
/// </summary>
public class HeadCommunicationDevice : IDisposable
{
	private class Response
	{
		public bool IsValid;
		public int Head;
		public Axis Axis;
		public uint Data;
	}

	public static HeadCommunicationDevice[] Instances { get; } = new HeadCommunicationDevice[2];
	
	/// <summary>
	/// When the queue is full the oldest answer is dropped, so a reader that falls behind sees only
	/// the newest 255.
	/// </summary>
	private const int MaxResponseCount = 255;
	private int _Head;

	private NativeFileStream _Fd;

	/// <summary>
	/// One object serves two roles: its write lock makes a whole send or read exclusive, and
	/// Monitor on the same object guards the answer queue and signals new answers.
	/// </summary>
	private ReaderWriterLockSlim _Lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
	private Queue<Response> _Responses = new Queue<Response>();

	private bool _Enabled;
	private Thread _ReaderThread;


	public HeadCommunicationDevice(int head)
	{
		_Head = head;
	}

	public void Init()
	{
		_Fd = new NativeFileStream(Utils.HardwarePath("/dev/spice3/headcomm" + _Head.ToString()), FileAccess.Read, 1024, false);
		_Enabled = true;
		_ReaderThread = new Thread(receiver);
		_ReaderThread.Name = "HeadCommunicationDevice Receiver";
		_ReaderThread.Priority = ThreadPriority.Normal;
		_ReaderThread.Start();
	}

	public void Dispose()
	{
		// Terminate the thread
		_Lock.EnterWriteLock();
		try
		{
			_Enabled = false;
			lock (this)
			{
				Monitor.Pulse(this);
			}
		}
		finally
		{
			_Lock.ExitWriteLock();
		}

		// Close file
		_Fd.Dispose();

		// Wait for thread to terminate
		if (_ReaderThread.IsAlive)
		{
			_ReaderThread.Interrupt();
		}
		_ReaderThread.Join();
	}

	private void receiver()
	{
		while(_Enabled)
		{
			// Each word is 64 bits: bits 48 and up give the head, bits 32 to 35 the axis, bit 24
			// the valid flag, and the low 32 bits carry the payload.
			ulong data = _Fd.ReadU64();

			// A word with all low 32 bits zero is treated as no answer and skipped.
			if ((data & 0xFFFFFFFF) != 0x00000000)
			{
				bool valid = ((data >> 24) & 0x01) != 0;
				uint d;
				// The top two bits of the low word select how the data field is extracted. For
				// example with tag 01 the value is shifted left by one and masked, so 0x40000123
				// gives 0x246.
				uint other = ((uint)data) & 0xC0000000;
				if (other == 0x00000000)
				{
					d = ((uint)data) & 0xFFFF0;
				}
				else if (other == 0x40000000)
				{
					d = ((((uint)data) << 1) & 0xFFFFC);
				}
				else
				{
					d = (((uint)data) & 0xFFFFF);
				}

				Response resp = new Response
				{
					IsValid = valid,
					Head = (int)(data >> 48),
					Axis = (Axis)(((uint)(data >> 32)) & 0xF),
					Data = d
				};

				// Uses the Monitor on _Lock, not the reader/writer lock, so the receiver can queue
				// while a caller holds the write lock; Read waits on the same monitor.
				lock (_Lock)
				{
					if (_Responses.Count >= MaxResponseCount)
					{
						_Responses.Dequeue();
					}
					_Responses.Enqueue(resp);
					Monitor.Pulse(_Lock);
				}
			}
			// Else: Invalid response
		}
	}

	/// <summary>
	/// Locks the head communication module for sending.
	/// 
	/// Throws <see cref="TimeoutException"/> if lock could not be acquired within timeout.
	/// This indicates the module is locked by another thread.
	/// </summary>
	/// <param name="timeout">The timeout in ms for acquiring the lock.</param>
	/// 
	public void Lock(int timeout)
	{
		if (!_Lock.TryEnterWriteLock(timeout))
		{
			throw new TimeoutException($"Timeout: the scan head communication module could not be accessed within the timeout period of {timeout}ms");
		}
	}

	/// <summary>
	/// Unlocks the head communication module after sending.
	/// </summary>
	public void Unlock()
	{
		_Lock.ExitWriteLock();
	}

	public void SetReceiveMode(Axis axis, HeadReceiveMode mode)
	{
		// A timeout of 0 means the call fails with TimeoutException right away if another thread
		// holds the module, unless the lock is already held by the current thread (recursion is
		// allowed).
		Lock(0);

		try
		{
			// Set communication mode for the scan head board head
			EngineSysOperations.Instance.SetHeadReceiveMode(_Head, axis, mode);
		}
		finally
		{
			Unlock();
		}
	}

	public void SetReceiveMode(Axes axes, HeadReceiveMode mode)
	{
		Lock(0);

		try
		{
			// Set communication mode for the scan head board head
			for (int i = 0; i < 3; i++)
			{
				// Bits 0 to 2 of axes map to the first three Axis values in order.
				if (((uint)axes & (1 << i)) != 0)
				{
					EngineSysOperations.Instance.SetHeadReceiveMode(_Head, (Axis)(0 + i), mode);
				}
			}
		}
		finally
		{
			Unlock();
		}
	}

	/// <summary>
	/// Clears the content of the buffer of all axes.
	/// </summary>
	public void ClearBuffer()
	{

		Lock(5);

		try
		{
			lock (_Lock)
			{
				_Responses.Clear();
			}
		}
		finally
		{
			Unlock();
		}
	}

	public Axes Read(out Axes failedAxes, Axes axes, uint[] buffer, int timeoutMilliseconds)
	{
		// Clamped to at least 1 ms so that Monitor.Wait always gets a positive timeout.
		if (timeoutMilliseconds < 1)
		{
			timeoutMilliseconds = 1;
		}
		// The time spent waiting for the lock counts toward the timeout as well.
		DateTime timeBeforeLock = DateTime.Now;
		// Lock head comm device to prevent that anyone interferes with the communication
		Lock(timeoutMilliseconds);

		Axes receivedAxes = (Axes)0;
		failedAxes = (Axes)0;
		try
		{
			
			lock (_Lock)
			{
				// Get responses from the queue in a loop, until all the requested axes have received something, or the time is out.
				do
				{
					bool containsResponse = _Responses.Count > 0;
					if (!containsResponse)
					{
						// Remaining time is computed again on each pass. For example, with a 50 ms
						// budget and 30 ms already spent, the wait is at most 20 ms.
						int timeout =  timeoutMilliseconds - (int)DateTime.Now.Subtract(timeBeforeLock).TotalMilliseconds;
						if (timeout <= 0)
						{
							// Timeout occurred before waiting
							break;
						}
						Monitor.Wait(_Lock, timeout);
						containsResponse = _Responses.Count > 0;
					}

					// Consider response type
					if (containsResponse)
					{
						Response resp = _Responses.Dequeue();
						Axis axis = resp.Axis;
						// Map response to buffer
						if (axis == Axis.X && ((uint)axes & (uint)Axes.X) != 0)
						{
							receivedAxes |= Axes.X;
							buffer[0] = resp.Data;
						}
						else if (axis == Axis.Y && ((uint)axes & (uint)Axes.Y) != 0)
						{
							receivedAxes |= Axes.Y;
							buffer[1] = resp.Data;
						}
						else if (axis == Axis.Z && ((uint)axes & (uint)Axes.Z) != 0)
						{
							receivedAxes |= Axes.Z;
							buffer[2] = resp.Data;
						}
						else
						{
							// Answers for axes that were not requested are still taken from the
							// queue and lost.
							Console.WriteLine("Could not interpret response {0} {1} {2} {3}", resp.Axis, resp.Data, resp.Head, resp.IsValid);
						}

						// Write invalid response flags
						failedAxes |= resp.IsValid ? 0x00 : (Axes)(1 << (int)axis);
					}
				}
				while (axes != receivedAxes);
			}
		}
		finally
		{
			Unlock();
		}

		return receivedAxes;
	}

	public void Write(Axes axes, uint[] buffer, bool requestResponse, int responseDelay)
	{
		// Lock head communication Device
		Lock(0);

		try
		{
			// PrepareHeadCommunication transmission
			for (Axis i = Axis.X; i <= Axis.Z; i++)
			{
				if (((uint)axes & (1 << ((int)i - (int)Axis.X))) != 0)
				{
					// The buffer is indexed by the Axis value, while Read indexes by position 0 to
					// 2.
					EngineSysOperations.Instance.PrepareHeadCommunication(_Head, i, requestResponse, responseDelay, buffer is null ? null : buffer[(int)i]);
				}
			}

			// Send transmission requests
			EngineSysOperations.Instance.ExecuteHeadCommunication(_Head, axes, buffer is null);
		}
		finally
		{
			Unlock();
		}
	}
}
