/*
 * Declares the callback shape taking a request and its reply object.
 */
using System.ServiceModel.Web;
using WelsaLor;

namespace WelsaLor.Utilities
{
    public delegate void WriteErrorCallback(object request, object reply);
}
