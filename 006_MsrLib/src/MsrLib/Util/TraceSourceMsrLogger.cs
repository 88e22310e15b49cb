/*
 * Routes MsrLib log calls to a .NET TraceSource, mapping each MsrLogLevel to a TraceEventType and
 * always using event id 0. Four levels map one-to-one and every other level is traced as Verbose.
 * WillLog lets a caller ask the source's switch beforehand whether a level would be emitted, using
 * the same mapping as the logging calls.
 */
using System;
using System.Diagnostics;
using MsrLib;
using MsrLib.Logging;

namespace MsrLib.Util
{
    /// <summary>
    /// Implements <see cref="IMsrLogger" /> by delegating to an instance of 
    /// the .NET <see cref="TraceSource" /> class.
    /// </summary>
    internal class TraceSourceMsrLogger : IMsrLogger
    {
        private readonly TraceSource _ts;

        public TraceSource TraceSource
        {
            get { return _ts; }
        }

        public TraceSourceMsrLogger( TraceSource ts )
        {
            if ( ts == null ) {
                throw new ArgumentNullException( "ts" );
            }
            _ts = ts;
        }

        /// <summary>
        /// Protected and virtual, so a subclass can change the mapping and both WillLog and
        /// LogMessage follow it.
        /// </summary>
        protected virtual TraceEventType ConvertLogLevel( MsrLogLevel level )
        {
            MsrLogLevel i = level;
            switch ( i ) {
            case MsrLogLevel.Critical:
                return TraceEventType.Critical;
            case MsrLogLevel.Error:
                return TraceEventType.Error;
            case MsrLogLevel.Warning:
                return TraceEventType.Warning;
            case MsrLogLevel.Information:
                return TraceEventType.Information;
            }
            // Levels not named above become Verbose, the least severe type, so they are emitted
            // only when the switch allows verbose output.
            return TraceEventType.Verbose;
        }

        #region IMsrLogger Members

        public virtual bool WillLog( MsrLogLevel level )
        {
            // Asks the source's switch, so the answer follows the switch level configured for this
            // TraceSource.
            return _ts.Switch.ShouldTrace( ConvertLogLevel( level ) );
        }

        public virtual void LogMessage( MsrLogLevel level, string message )
        {
            _ts.TraceEvent( ConvertLogLevel( level ), 0, message );
        }

        public virtual void LogMessage( MsrLogLevel level, string format, params object[] args )
        {
            // Passes format and args through unformatted; TraceSource does the formatting.
            _ts.TraceEvent( ConvertLogLevel( level ), 0, format, args );
        }

        #endregion
    }
}
