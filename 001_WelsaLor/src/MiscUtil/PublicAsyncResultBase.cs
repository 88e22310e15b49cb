using System;

namespace MiscUtil
{
    /// <summary>
    /// An async result that its owner completes from outside (SetCompleted) and that EndRead
    /// checks and waits for.
    /// </summary>
    internal class PublicAsyncResultBase : USB.HID.AsyncResultBase
    {
        private readonly object _owner;

        public PublicAsyncResultBase(object owner, AsyncCallback callback, object state)
            : base(callback, state)
        {
            _owner = owner;
        }

        public new void SetCompleted(bool completedSynchronously)
        {
            base.SetCompleted(completedSynchronously);
        }

        public void VerifyOwner(object owner)
        {
            if (!ReferenceEquals(owner, _owner))
                throw new InvalidOperationException("The async result was not started by this object");
        }

        public void WaitUntilCompleted()
        {
            if (!IsCompleted)
                AsyncWaitHandle.WaitOne();
        }
    }
}
