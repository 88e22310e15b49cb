using System;

namespace WelsaLor
{
    /// <summary>
    /// Inside the WelsaLor namespace, TimeoutException names this type rather than
    /// System.TimeoutException.
    /// </summary>
    public class TimeoutException : Exception
    {
        public TimeoutException()
        {
        }

        public TimeoutException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// The arguments go through string.Format, so literal braces in format must be doubled.
        /// </summary>
        public TimeoutException(string format, params object[] args)
            : base(string.Format(format, args))
        {
        }

        public TimeoutException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public TimeoutException(string format, Exception innerException, params object[] args)
            : base(string.Format(format, args), innerException)
        {
        }
    }
}
