/*
 * Exception type with no message or extra data; only its type carries meaning.
 */
using System;

namespace RemoteControl
{
    class NoMatchFoundException : Exception
    {
        public NoMatchFoundException()
        {
        }
    }
}
