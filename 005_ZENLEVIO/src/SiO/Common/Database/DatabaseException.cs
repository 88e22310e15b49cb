using System;
using System.Data;
using System.Data.Common;
using ZENLEVIO.SDK.Data.Interface;

namespace ZENLEVIO.SiO.Common.Database
{
    /// <summary>
    /// A provider's error from a command run by DataAccessBase, with the command that failed.
    /// </summary>
    public class DatabaseException : Exception, IDbException
    {
        public DatabaseException(DbException inner, IDbCommand command)
            : base(inner.Message, inner)
        {
            ErrorCode = inner.ErrorCode;
            Command = command;
        }

        public int ErrorCode { get; private set; }

        public IDbCommand Command { get; private set; }

        /// <summary>
        /// The command text and the names of its parameters.
        /// </summary>
        public string GetExtraMessage()
        {
            string names = "";
            foreach (IDataParameter p in Command.Parameters)
                names += (names == "" ? "" : ", ") + p.ParameterName;
            return Command.CommandText + "(" + names + ")";
        }
    }
}
