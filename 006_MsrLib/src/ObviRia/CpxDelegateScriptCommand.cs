/*
 * A script command whose work is done by a callback instead of built-in handling. It reports that
 * it can self-execute, and SelfExecute passes the device's script API to the callback and returns
 * the callback's result unchanged.
 */
namespace ObviRia
{
  using MsrLib;

  internal class CpxDelegateScriptCommand : CpxScriptCommand
  {
    private readonly CpxScriptCommandDelegate _callback;

    public CpxDelegateScriptCommand(string commandDesc,
                                    CpxScriptCommandDelegate callback,
                                    int delay)
                : base(commandDesc, delay)
    {
      _callback= callback;
    }

    public CpxDelegateScriptCommand(string commandDesc,
                                    CpxScriptCommandDelegate callback)
                : this(commandDesc, callback, 0)
    { }

    internal override bool CanSelfExecute
    {
      get { return true; }
    }

    internal override bool SelfExecute(CpxMsrDevice.IScriptCommandApi api)
    {
      return _callback(api);
    }
  }
}
