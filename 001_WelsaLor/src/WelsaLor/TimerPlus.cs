/*
 * Adds TimeLeft to the timers' Timer. Start records the due time, and when AutoReset is on, each
 * Elapsed moves it one Interval ahead.
 */
using System;
using System.Timers;

namespace WelsaLor
{
    // Timer with a 'TimeLeft' property to query remaining time
    public class TimerPlus : Timer
    {
        DateTime m_dueTime;

        public TimerPlus()
            : base()
        {
            Elapsed += new ElapsedEventHandler(ElapsedAction);
        }

        protected new void Dispose()
        {
            Elapsed -= new ElapsedEventHandler(ElapsedAction);
            base.Dispose();
        }

        public double TimeLeft
        {
            get
            {
                // This is negative once the due time has passed without being moved.
                return (m_dueTime - DateTime.Now).TotalMilliseconds;
            }
        }

        /// <summary>
        /// Because this hides Start rather than overriding it, starting the timer through Enabled
        /// or through a Timer-typed reference leaves the due time unset.
        /// </summary>
        new public void Start()
        {
            m_dueTime = DateTime.Now.AddMilliseconds(this.Interval);
            base.Start();
        }

        private void ElapsedAction(object sender, ElapsedEventArgs e)
        {
            if (this.AutoReset)
            {
                m_dueTime = DateTime.Now.AddMilliseconds(this.Interval);
            }
        }
    }
}
