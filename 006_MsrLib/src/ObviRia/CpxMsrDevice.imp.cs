using System.IO.Ports;
using MsrLib;
using MsrLib.Logging;
using ObviRia;

using SimpleMsrLib;

namespace ObviRia {
    /// <summary>
    /// Codes start at 2 and Unknown is -1, so the default value of zero matches no member.
    /// </summary>
    internal enum RbaChipMessageType {
        Unknown = -1,
        TransPrep = 0x02,
        AuthReq = 0x03,
        AuthRsp = 0x04,
        Confirm = 0x05
    }

    ////////////////////////////////////////////////
    //
    //  CpxScriptCommandDelegate DELEGATE
    //
    //  Callback prototype for handling script
    //  commands.
    //
    ////////////////////////////

    internal delegate bool CpxScriptCommandDelegate(CpxMsrDevice.IScriptCommandApi api);
}
