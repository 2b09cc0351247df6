/*
 * Exception that carries a string error code next to its message, readable through errorCode.
 */
using System;

namespace Resto.Front.Api.ZenbeNo
{
    public class CodeException : Exception
    {
        public CodeException(string message, string code) : base(message)
        {
            errorCode = code;
        }
        public string errorCode { get; private set; }
    }
}
