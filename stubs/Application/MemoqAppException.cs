// Stand-in for the outside application exception (MemoQ.Common.Application): an error of the
// application with a message for the user and the error that caused it.
using System;

namespace MemoQ.Common.Application
{
    public class MemoqAppException : Exception
    {
        public MemoqAppException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
