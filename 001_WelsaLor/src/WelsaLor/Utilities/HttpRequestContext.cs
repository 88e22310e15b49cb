using System.ServiceModel.Web;
using System.Timers;
using System.Web;
using HttpMachine;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Called once per parsed row with that row's fields in column order.
    /// </summary>
    public delegate void RowCompleteEventHandler(string[] columns);
}
