using System;

namespace WelsaLor
{
    /// <summary>
    /// A request that builds its own typed response.
    /// </summary>
    public interface IRequestBase<TResponse>
    {
        TResponse CreateResponse();
    }

    /// <summary>
    /// A request that can build its response, including an error response, tied to the request.
    /// </summary>
    [Serializable]
    public abstract class RequestBaseEx : RequestBase
    {
        protected abstract ResponseBase CreateResponseImpl();

        public ResponseBase CreateErrorResponse(string decision, string errorCode, string message = null)
        {
            ResponseBase response = CreateResponseImpl();
            response.Decision = decision;
            response.ErrorCode = errorCode;
            response.Message = message;
            return response;
        }

        /// <summary>
        /// Gives the response this request's lane and codec cookie, so it goes back the way the
        /// request came.
        /// </summary>
        protected T InitializeResponseObject<T>(T response) where T : ResponseBase
        {
            response.LaneId = LaneId;
            response.CodecCookie = CodecCookie;
            return response;
        }
    }
}
