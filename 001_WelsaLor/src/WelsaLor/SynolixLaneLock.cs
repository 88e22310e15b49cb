/*
 * Lets one named owner at a time hold a lane, using a semaphore with a count of one. TryLock
 * always returns a LockHandle, and its IsOwner shows whether the wait succeeded. Disposing an
 * owning handle releases the lane and clears the recorded owner.
 */
using System;
using System.Threading;

namespace WelsaLor
{
    public sealed class SynolixLaneLock : IDisposable
    {
        private SemaphoreSlim _mutex = new SemaphoreSlim(1,1);
        private string _currentOwner;

        public string CurrentLockOwner
        {
            get
            {
                return _currentOwner;
            }
        }

        public LockHandle TryLock(string ownerName, int timeout)
        {
            // The timeout is in milliseconds. A failed wait leaves the current owner name
            // unchanged.
            var lockAcquired = _mutex.Wait(timeout);
            if (lockAcquired)
                _currentOwner = ownerName;
            return new LockHandle(this, lockAcquired);
        }

        public LockHandle FailLock()
        {
            return new LockHandle(this, false);
        }

        public void Dispose()
        {
            _mutex.Dispose();
        }

        public class LockHandle : IDisposable
        {
            private readonly SynolixLaneLock _lock;
            private bool _isOwner;

            internal LockHandle(SynolixLaneLock parentLock, bool isOwner)
            {
                _lock = parentLock; _isOwner = isOwner;
            }
            
            public SynolixLaneLock Lock
            {
                get
                {
                    return _lock;
                }
            }

            public bool IsOwner
            {
                get
                {
                    return _isOwner;
                }
            }
            
            public void Dispose()
            {
                if (_isOwner)
                {
                    // This is cleared before releasing, so a second Dispose does not release the
                    // semaphore twice.
                    _isOwner = false;

                    var ownerName = _lock._currentOwner;
                    _lock._mutex.Release();
                    // The owner is cleared only if it still equals the name read before Release,
                    // so a name set by a thread that took the lock in between is kept.
                    Interlocked.CompareExchange(ref _lock._currentOwner, null, ownerName);
                }
            }
        }
    }
}
