/*
 * Reads PCC messages from a stream and writes replies to it. GetMessage issues asynchronous reads
 * into a 512-byte buffer and pumps the bytes into a PCCMessageReader, whose NewMessage events are
 * queued and handed out one per call. A read that is still outstanding when a call times out or is
 * aborted is kept and awaited again by the next call, so no data is lost. The PCC protocol here
 * uses no acknowledgements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace OperaServiceLibrary.NordaRex
{
	public class PCCMessageStream: IMessageStream
	{
		private string _remoteHost;
		private Stream _stream;
        private PCCMessageReader rdr;

        /// <summary>
        /// The wait is 5 seconds while a message is partly read and 15 minutes while idle between
        /// messages.
        /// </summary>
        private static readonly int Timeout15Min = (int)TimeSpan.FromMinutes(15).TotalMilliseconds;
        private static readonly int Timeout5Sec = (int)TimeSpan.FromSeconds(5).TotalMilliseconds;

        public PCCMessageStream(Stream stream)
        {
            this._stream = stream;
            this.rdr = new PCCMessageReader();
            this.rdr.EventReceived += rdr_EventReceived;
        }

        private byte[] msgbuf = new byte[512];

        /// <summary>
        /// One PumpData call can complete several messages; the extras are returned by later calls
        /// before any new read starts.
        /// </summary>
        private readonly Queue<ISLMessageEventArgs> newMessageEvents = new Queue<ISLMessageEventArgs>();
        private IAsyncResult pendingRead = null;
        void rdr_EventReceived(object sender, ISLMessageEventArgs e)
        {
            if (e.EventType == ISLMessageEventType.NewMessage)
                this.newMessageEvents.Enqueue(e);
        }

		public string RemoteHost
		{
			get
			{
				return _remoteHost;
			}
			set
			{
				_remoteHost = value;
			}
		}

		public Stream Stream {get {return _stream;}}
		/// <summary>
		/// Always reports false, and the setter ignores the value it is given.
		/// </summary>
		public bool SendAcks {get {return false;} set {}}

        public static PCCMessage CreateIncompleteMessage()
        {
            return new PCCMessage(null);
        }

		/// <summary>
		/// Returns null on abort, at end of stream, or on a timeout between messages. A timeout in
		/// mid-message returns an empty incomplete message instead.
		/// </summary>
		public IStreamMessage GetMessage (WaitHandle abortSignal)
		{
            IStreamMessage response;
            if (newMessageEvents.Count > 0)
            {
                var queued = newMessageEvents.Dequeue().Message;
                queued.SourceStream = this;
                return queued;
            }

			for (;;)
			{
				// A read left pending by an earlier timeout or abort is reused rather than started
				// twice on the same buffer.
				var asyncReadResult = this.pendingRead ?? this._stream.BeginRead(this.msgbuf, 0, this.msgbuf.Length, null, this);
				this.pendingRead = asyncReadResult;

                WaitHandle[] waitobjs;
                if (abortSignal == null)
                    waitobjs = new WaitHandle[] { asyncReadResult.AsyncWaitHandle };
                else
                    waitobjs = new WaitHandle[] { asyncReadResult.AsyncWaitHandle, abortSignal };

                this._stream.ReadTimeout = rdr.IsMidMessage ? Timeout5Sec : Timeout15Min;

                // WaitAny returns index 0 when the read completes and 1 when the abort signal
                // fires; when both are signalled, the lower index wins.
                int n = WaitHandle.WaitAny(waitobjs, this._stream.ReadTimeout, false);
                if (n == WaitHandle.WaitTimeout)
                {
                    lock (Console.Out)
                    {
                        Console.WriteLine("GetMessage(): PCC message timed out in state {0}", rdr.ReadState);
                    }
 
                    response = rdr.IsMidMessage ? CreateIncompleteMessage() : null;
                    break;
                }
                else if (n == 1)
                {
                    // abortsignal was set
                    response = null;
                    break;
                }

                // Cleared before EndRead so the next loop pass or call starts a fresh read.
                this.pendingRead = null;
                int cnt = this._stream.EndRead(asyncReadResult);
				// EndRead returning zero bytes means the peer closed the stream.
				if (cnt == 0)
				{
					response = null;
					break;
				}

				this.rdr.PumpData(this, this.msgbuf, 0, cnt);
                if (newMessageEvents.Count > 0)
                {
                    var msg = newMessageEvents.Dequeue().Message;
                    msg.SourceStream = this;
                    response = msg;
                    break;
                }
			}

            return response;
        }

        public bool SendMessage(IMessage _msg)
        {
            var msg = (PCCMessage)_msg;
            var data = msg.GetPacket();
            // Locking keeps packets sent from different threads from interleaving on the stream.
            lock (this)
            {
                this._stream.Write (data, 0, data.Length);
                return true;
            }
        }

        //PCC protocol doesn't use acknowledgements, so these are stubs
        public void SendAck (){}
        public bool WaitAck (){return true;}
    }
}
