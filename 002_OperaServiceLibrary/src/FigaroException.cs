/*
 * An exception that carries an ErrorCode and can write itself into a POSResponse.
 */
using System;
using WelsaLor;

namespace OperaServiceLibrary
{
    class FigaroException : Exception
    {
        internal ErrorCode errorCode;

        internal FigaroException(ErrorCode code) : this(code, code.ToString()) { errorCode = code; }
        /// <summary>
        /// Putting the numeric code and a space first lets Error.Response(Exception) read the code
        /// back from the message.
        /// </summary>
        internal FigaroException(ErrorCode code, string message) : base(((int)code).ToString() + " " + message) { errorCode = code; }

        internal bool IsSystemException()
        {
            return Error.IsSystemException(errorCode);
        }

        internal void ToPosResponse(POSResponse prsp, string decision = "E")
        {
            prsp.ErrorCode = Error.ErrorNo(errorCode);
            prsp.Message = ToString();
            prsp.Decision = decision;
        }
    }
}
