using System.Xml.Serialization;

namespace MsrLib
{
    /// <summary>
    /// This has been replaced by <see cref="HostResponseData" />,
    /// with the same semantic content but a new name that is
    /// more semantically accurate.
    /// </summary>
    [System.Serializable]
    [System.Obsolete( "Use HostResponseData instead." )]
    internal sealed class MsrPaymentResult : MsrLib.HostResponseData
    {
        public MsrPaymentResult()
        {
        }
    }
}
