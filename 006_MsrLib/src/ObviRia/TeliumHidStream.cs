using System;
using System.Collections.Generic;
using MsrLib;

namespace ObviRia
{
	/// <summary>
	/// Stream over HID reports. Byte 1 of an input report is the payload length, and the payload
	/// starts at byte 2. Payload that does not fit the caller's buffer is held in _overflow and
	/// served before any new report is read.
	/// </summary>
	internal class TeliumHidStream : TeliumStreamBase
	{
		private MsrLib.IHidDevice dev;
		private byte[] inputReport = null;
		private List<byte> _overflow = new List<byte>(0);

		public TeliumHidStream(MsrLib.IHidDevice dev)
		{
			this.dev = dev;
		}

		protected override void HookRemovedEvent()
		{
			dev.DeviceRemoved += this.OnDeviceRemoved;
		}

		protected override void UnhookRemovedEvent()
		{
			dev.DeviceRemoved -= this.OnDeviceRemoved;
		}

		/// <summary>
		/// The device is nulled so later Read, Write and BeginRead throw ObjectDisposedException.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			
			if (disposing && dev != null)
			{
				dev.Dispose();
				dev = null;
			}
		}

		/// <summary>
		/// Flush discards received but unread bytes instead of writing anything.
		/// </summary>
		public override void Flush()
		{
			_overflow.Clear();
		}

		public override string DevicePath
		{
			get
			{
				return dev.DevicePath;
			}
		}

		/// <summary>
		/// This includes the two header bytes, so one read delivers at most this minus 2 payload
		/// bytes.
		/// </summary>
		public override int PreferredReceiveBufferLength
		{
			get
			{
				return this.dev.InputReportByteLength;
			}
		}

		public MsrLib.IHidDevice UnderlyingDevice
		{
			get
			{
				return dev;
			}
		}

		private class ReadAsyncResult : IAsyncResult
		{
			public readonly IAsyncResult Parent;
			public readonly ArraySegment<byte> RealBuffer;

			public ReadAsyncResult(IAsyncResult parent, ArraySegment<byte> realBuffer)
			{
				Parent = parent;
				RealBuffer = realBuffer;
			}

			#region IAsyncResult Members

			public object AsyncState
			{
				get { return Parent.AsyncState; }
			}

			public System.Threading.WaitHandle AsyncWaitHandle
			{
				get { return Parent.AsyncWaitHandle; }
			}

			public bool CompletedSynchronously
			{
				get { return Parent.CompletedSynchronously; }
			}

			public bool IsCompleted
			{
				get { return Parent.IsCompleted; }
			}

			#endregion
		}

		/// <summary>
		/// Result for reads served from _overflow. It is already complete, its wait handle is
		/// created lazily in the signalled state, and EndRead disposes it.
		/// </summary>
		private class ReadInternalAsyncResult : IAsyncResult, IDisposable
		{
			public readonly ArraySegment<byte> RealBuffer;
			private readonly object _asyncState;
			private System.Threading.WaitHandle _asyncWaitHandle;
			
			public void Dispose()
			{
				if (_asyncWaitHandle != null)
				{
					_asyncWaitHandle.Close();
				}
			}

			public ReadInternalAsyncResult(object asyncState, ArraySegment<byte> realBuffer)
			{
				_asyncState = asyncState;
				RealBuffer = realBuffer;
			}

			#region IAsyncResult Members

			public object AsyncState
			{
				get { return _asyncState; }
			}

			System.Threading.WaitHandle IAsyncResult.AsyncWaitHandle
			{
				get
				{
					if (_asyncWaitHandle != null)
					{
						return _asyncWaitHandle;
					}
					lock (this)
					{
						_asyncWaitHandle = new System.Threading.ManualResetEvent(true);
						return _asyncWaitHandle;
					}
				}
			}

			public bool CompletedSynchronously
			{
				get { return true; }
			}

			public bool IsCompleted
			{
				get { return true; }
			}

			#endregion
		}

		/// <summary>
		/// inputReport is shared, so only one device read may be outstanding at a time.
		/// </summary>
		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			if(dev == null) throw new ObjectDisposedException("TeliumHidStream");
			
			IAsyncResult result;
			
			//See if we have data in the overflow buffer
			if(this._overflow.Count > 0)
			{
				//If more data is being requested then exists, then adjust the count
				if(count > this._overflow.Count) count = this._overflow.Count;
				
				//Copy data from the overflow
				this._overflow.CopyTo(0, buffer, offset, count);
				
				//Remove the data that was copied from the overflow buffer
				this._overflow.RemoveRange(0, count);
				
				//Create a fake IAsyncResult
				result = new ReadInternalAsyncResult(state, new ArraySegment<byte>(buffer, offset, count));
				// Here the callback runs on the caller's thread before BeginRead returns.
				if(callback != null) callback(result);
				return result;
			}
			
			if(this.inputReport == null)
			{
				// Allocated once and reused for every report.
				this.inputReport = new byte[this.dev.InputReportByteLength];
			}

			ArraySegment<byte> realBuffer = new ArraySegment<byte>(buffer, offset, count);
			AsyncCallback dev_callback = null;
			if(callback != null)
			{
				dev_callback = delegate(IAsyncResult ar) { callback(new ReadAsyncResult(ar, realBuffer)); };
			}
			IAsyncResult dev_result = this.dev.BeginReadInputReport(this.inputReport, 0, this.inputReport.Length,
				dev_callback, state
			);
			return new ReadAsyncResult(
				dev_result, realBuffer
			);
		}

		public override int EndRead(IAsyncResult asyncResult)
		{
			ReadInternalAsyncResult localResult = (asyncResult as ReadInternalAsyncResult);
			
			//Was this the fake async result from BeginRead?  If so, don't call EndReadInputReport and just return the already copied data.
			if(localResult != null)
			{
				using(localResult)
				{
					return localResult.RealBuffer.Count;
				}
			}
			
			ReadAsyncResult result = (ReadAsyncResult)asyncResult;
			int num_read_bytes = this.dev.EndReadInputReport(result.Parent);
			// Zero or negative counts from the device are passed through unchanged.
			if(num_read_bytes <= 0) return num_read_bytes;

			// Example: with byte 1 = 10, report bytes 2-11 are the payload.
			int numRead = this.inputReport[1];

			int bufCount = result.RealBuffer.Count;
			if(numRead <= bufCount)
			{
				Array.Copy(this.inputReport, 2, result.RealBuffer.Array, result.RealBuffer.Offset, numRead);
				return numRead;
			}
			
			//We have extra that won't fit, copy what we can into buffer, enqueue overflow, and return amount read.

			//Copy what will fit into Buffer
			Array.Copy(this.inputReport, 2, result.RealBuffer.Array, result.RealBuffer.Offset, bufCount);
			
			//Get amount of left over data
			int left = numRead - bufCount;
			
			//Copy left over data to its own buffer
			byte[] overflow = new byte[left];
			// Example: 40 payload bytes into a 16-byte buffer returns 16 and queues 24, starting
			// at report byte 18.
			Array.Copy(this.inputReport, 2 + bufCount, overflow, 0, left);

			//Add the overflow buffer to the list
			this._overflow.AddRange(overflow);
			
			//Return what we got
			return bufCount;
		}
		
		/// <summary>
		/// A read never mixes overflow with a new report, so it can return fewer than count bytes.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			if(dev == null) throw new ObjectDisposedException("TeliumHidStream");
			
			//See if we have data in the overflow buffer
			if(this._overflow.Count > 0)
			{
				//If more data is being requested then exists, then adjust the count
				if(count > this._overflow.Count) count = this._overflow.Count;
				
				//Copy data from the overflow
				this._overflow.CopyTo(0, buffer, offset, count);
				
				//Remove the data that was copied from the overflow buffer
				this._overflow.RemoveRange(0, count);
				
				//Return how many bytes we read
				return count;
			}
			
			IAsyncResult result = this.BeginRead(buffer, offset, count, null, null);
			return this.EndRead(result);
		}

		/// <summary>
		/// Each report is byte 0 = 2, byte 1 = payload length, then the payload. Example: 64-byte
		/// reports split 100 bytes into 62 + 38. The same array is yielded each time, so it must be
		/// consumed before the next iteration. Count &lt;= 0 throws on enumeration.
		/// </summary>
		private static IEnumerable<byte[]> SplitToReports(byte[] data, int offset, int count, int outputReportByteLength)
		{
			if(count <= 0) throw new ArgumentException("Count must be greater than zero!", "count");

			byte[] packet = new byte[outputReportByteLength];
			int bytes_per_output_report = outputReportByteLength - 2;
			for (; count > 0; count -= bytes_per_output_report)
			{
				packet[0] = 2;
				int len_this_packet = bytes_per_output_report;
				if (len_this_packet > count)
				{
					len_this_packet = count;
				}
				packet[1] = (byte)len_this_packet;
				Array.Copy(data, offset, packet, 2, len_this_packet);
				yield return packet;
				offset += len_this_packet;
			}
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if(dev == null) throw new ObjectDisposedException("TeliumHidStream");
			
			foreach (byte[] packet in SplitToReports(buffer, offset, count, this.dev.OutputReportByteLength))
			{
				this.dev.WriteOutputReport(packet, 0, packet.Length);
			}
		}
	}
}
