/*
 * Fills a fixed-size buffer from a stream through chained asynchronous reads. Each completion
 * starts the next read at the current offset until the buffer is full, the stream ends or a read
 * throws, and then the callback runs.
 */
using System;
using System.IO;

namespace WelsaLor.SynolixConn
{
	/// <summary>
	/// Reads exactly length bytes.
	/// </summary>
	internal class FixedSizeReader
	{
		public delegate void ReadFinishedCallback(FixedSizeReader r);

		readonly Stream _s;
		readonly byte[] _data;
		int _rxCount = 0;
		Exception _exception = null;
		ReadFinishedCallback _cb;

		public FixedSizeReader(ReadFinishedCallback cb, Stream s, int length)
		{
			_cb = cb;
			_s = s;
			_data = new byte[length];
		}

		public void StartRead()
		{
			_s.BeginRead(_data, _rxCount, _data.Length - _rxCount, ReadComplete, null);
		}

		public bool Succeeded
		{
			get { return _exception == null && _rxCount == _data.Length; }
		}
		public byte[] Data { get { return _data; } }
		public int ReceivedLength { get { return _rxCount; } }
		public int ExpectedLength { get { return _data.Length; } }
		public Exception Exception { get { return _exception; } }

		void ReadComplete(IAsyncResult iar)
		{
			try
			{
				int ret = _s.EndRead(iar);
				// A zero return means end of stream, so the callback fires with a short buffer and
				// Succeeded reports false.
				if (ret <= 0)
				{
					ReadFinished();
					return;
				}

				_rxCount += ret;
				if (_data.Length > _rxCount) StartRead();
				else ReadFinished();
			}
			catch (Exception e)
			{
				_exception = e;
				ReadFinished();
			}
		}

		protected void ReadFinished()
		{
			_cb(this);
		}
	}
}
