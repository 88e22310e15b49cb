using System;
using WelsaLor.Meta;

namespace WelsaLor
{
    /// <summary>
    /// Base of every reply: the decision ("A" approved, "E" error, ...), the error code and the
    /// message text.
    /// </summary>
    [Serializable]
    public abstract class ResponseBase : MessageBase
    {
        [FieldName("decision")]
        public string Decision { get; set; }

        [FieldName("errorCode")]
        public string ErrorCode { get; set; }

        [FieldName("message")]
        public string Message { get; set; }
    }
}
