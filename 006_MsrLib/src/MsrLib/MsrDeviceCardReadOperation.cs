namespace MsrLib
{
    /// <summary>
    /// A card read on the device: the driver's RequestRead starts it, and the read result it
    /// posts, followed by the device going idle, ends it.
    /// </summary>
    internal class MsrDeviceCardReadOperation : MsrDeviceOperationBase, IMsrCardReadOperation
    {
        private readonly CardReadOptions _options;

        public MsrDeviceCardReadOperation(CardReadOptions options, MsrDeviceDriverBase device)
            : base(device)
        {
            _options = options;
        }

        public override MsrOperationType OperationType
        {
            get { return MsrOperationType.CardRead; }
        }

        protected override void DoBegin()
        {
            Driver.RequestRead(_options);
        }

        protected override void RequestAbortImpl(string message)
        {
            Driver.CancelRequestRead();
        }
    }
}
