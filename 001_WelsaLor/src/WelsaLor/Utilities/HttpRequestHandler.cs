/*
 * Declares a handler contract with start, post and end hooks taking one HttpRequestContext, and a
 * delegate shaped like Post.
 */
using System.ServiceModel.Web;
using System.Timers;
using System.Web;

namespace WelsaLor.Utilities
{
    public delegate object HttpPost(HttpRequestContext context, object request);

    public interface IHttpRequestHandler
    {
        void RequestStarting(HttpRequestContext ctx);
        object Post(HttpRequestContext ctx, object request);
        void RequestEnding(HttpRequestContext ctx);
    }
}
