/*
 * An exception that records the class, method and source line of the code that constructed it,
 * plus an optional type label, and adds them to an extended message. Because the caller is read in
 * the constructor, the location is where the exception was created, not where it is thrown. The
 * same fields are also written out when it is serialized.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace ZalroNo
{
    [SerializableAttribute]
    class PTxEException : Exception
    {
        int 
            _lineNumber;
        string
            _className = "",
            _methodName = "",
            _exceptionType = "";

        public PTxEException(string errorMessage) : base(errorMessage) 
        {
            // Only this constructor sets HResult; the two-argument constructor keeps the base
            // default.
            HResult = unchecked((int)0x80004005);

            // Frame 1 skips this constructor to reach its caller; true asks for file data, and
            // without symbols the line number comes back as 0.
            StackFrame thisStackFrame = new StackFrame(1, true);

            _className = thisStackFrame.GetMethod().DeclaringType.Name;
            _methodName = thisStackFrame.GetMethod().Name;
            _lineNumber = thisStackFrame.GetFileLineNumber();
        }

        public PTxEException(string errorMessage, string exceptionType) : base(errorMessage)
        {
            _exceptionType = exceptionType;

            StackFrame thisStackFrame = new StackFrame(1, true);

            _className = thisStackFrame.GetMethod().DeclaringType.Name;
            _methodName = thisStackFrame.GetMethod().Name;
            _lineNumber = thisStackFrame.GetFileLineNumber();
        }

        public string EnhancedMessage
        {
            get
            {
                if (_exceptionType.Length == 0)
                {
                    return Message + Environment.NewLine + "[" + _className + " - " + _methodName +
                      "() - Line " + _lineNumber + "]";
                }
                else
                {
                    return Message + Environment.NewLine + "[" + _className + " - " + _methodName +
                      "() - Line " + _lineNumber + " - " + _exceptionType + "]";
                }
            }
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            // These four values are stored under fixed key names after the base exception data.
            info.AddValue("ClassName", _className);
            info.AddValue("MethodName", _methodName);
            info.AddValue("LineNumber", _lineNumber);
            info.AddValue("ExceptionType", _exceptionType);
        }
    }
}
