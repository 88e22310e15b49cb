/*
 * Adds a cancellation token, which is left out of both serializers, and an abstract request type
 * to messages.
 */
using System;
using System.Threading;
using System.Xml.Serialization;

namespace WelsaLor
{
    [Serializable]
    public abstract class RequestBase : MessageBase
    {
        [NonSerialized]
        [XmlIgnore]
        public CancellationToken CancellationToken;

        public abstract RequestType RequestType { get; }
    }
}
