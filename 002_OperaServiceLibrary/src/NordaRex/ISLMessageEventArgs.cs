using System;
using System.Diagnostics.CodeAnalysis;


namespace OperaServiceLibrary.NordaRex
{
    /// <summary>
    /// Event data carrying a message event type and the message it concerns.
    /// </summary>
    public sealed class ISLMessageEventArgs : EventArgs
    {
        private ISLMessageEventType _eventType;
        private IStreamMessage _message;

        /// <summary>
        /// The kind of message event.
        /// </summary>
        public ISLMessageEventType EventType
        {
            get { return _eventType; }
            set { _eventType = value; }
        }
        
        /// <summary>
        /// The message, if any, that was received or is to be sent.
        /// </summary>
        public IStreamMessage Message
        {
            get { return _message; }
            set { _message = value; }
        }

        public ISLMessageEventArgs()
        {
            
        }

        /// <summary>
        /// Creates an event that has no message attached, such as one that carries no payload.
        /// </summary>
        public ISLMessageEventArgs(ISLMessageEventType type)
            : this(type, (IStreamMessage)null)
        {
        }

        public ISLMessageEventArgs(ISLMessageEventType type, IStreamMessage message)
        {
            this.EventType = type;
            this.Message = message;
        }
    }
}
