/*
 * Holds an abort flag and at most one one-shot watchdog timer; StartWatchdog raises the flag and
 * arms the timer, and Reset, which Dispose also runs, clears the flag and disposes the timer.
 */
using System;
using System.Threading;
using System.Runtime.CompilerServices;

namespace MsrLib
{
    internal class AbortHelper : IDisposable
    {
        public bool IsAbortRequested
        {
            get { return _abortRequested; }
        }

        public bool StartWatchdog(TimerCallback watchdog_cb, int delay)
        {
            // The flag is set even when a timer already exists and false is returned.
            _abortRequested = true;
            lock (this)
            {
                if (_watchdogTimer != null)
                {
                    return false;
                }
                // A period of Infinite makes the callback fire once, after delay milliseconds,
                // with this instance as its state.
                _watchdogTimer = new Timer(watchdog_cb, this, delay, Timeout.Infinite);
                return true;
            }
        }

        public bool StopWatchdog()
        {
            lock (this)
            {
				if (_watchdogTimer != null)
				{
					_watchdogTimer.Dispose();
					_watchdogTimer = null;
					return true;
				}
			}
            return false;
        }

        public void Reset()
        {
            _abortRequested = false;
            StopWatchdog();
        }

        #region IDisposable implementation

        public void Dispose()
        {
            Reset();
        }

        #endregion

        #region private members

        private bool _abortRequested;
        private Timer _watchdogTimer;

        #endregion
    }
}
