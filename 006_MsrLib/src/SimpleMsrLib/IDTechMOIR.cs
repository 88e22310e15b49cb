using System.IO;
using MsrLib;

namespace SimpleMsrLib
{
    /// <summary>
    /// The ID TECH MOIR readers (product ids 0x25xx); they take the SecureMag protocol and report
    /// formats unchanged.
    /// </summary>
    internal class IDTechMOIR : IDTechSecureMag
    {
        public IDTechMOIR(IHidDevice dev, bool startStripeRead, TextWriter debugWriter)
            : base(dev, startStripeRead, debugWriter)
        {
        }
    }
}
