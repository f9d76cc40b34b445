/*
 * Exception type that only passes its message text to Exception.
 */
using System;

namespace WelmeTec
{
    class AuthorizationException : Exception
    {
        public AuthorizationException(string exceptionText)
            : base(exceptionText)
        {
        }
    }
}
