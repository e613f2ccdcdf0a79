/*
 * Declares an exception that carries only a message and derives from ApplicationException.
 */
using System;

namespace Quest.DatabaseReader.SqlServer.PL.Exceptions
{
    public class NoDataException : ApplicationException
    {
        public NoDataException(String message) : base(message) { }
    }
}
