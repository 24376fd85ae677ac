// Stand-in for the vendor toolkit's exceptions and error codes (no vendor toolkit can be had
// here): only the members that the three parts use.
using System;

namespace RalreLia.AE.Exceptions
{
    public class MiddlewareException : Exception
    {
        public MiddlewareException(int code) : base("Middleware error " + code)
        {
            Code = code;
        }

        public int Code { get; }
    }

    public static class ErrorCodes
    {
        public const int E_OK = 0;
        public const int E_SM_OPENCONTEXT = -1001;
        public const int E_SM_PASSWORD_IS_EMPTY = -1002;
        public const int E_MAXIMUM_NUMBER_OF_OPEN_CONTEXTS_REACHED = -1003;
        public const int E_REMOTE_SM_MODULE_NOT_AVAILABLE = -2001;
        public const int E_REMOTE_SM_CARD_NOT_GENUINE = -2002;
        public const int E_REMOTE_SM_LOW_MATCH_SCORE = -2003;
        public const int E_REMOTE_SM_INTERNAL_SERVER_ERROR = -2004;
        public const int E_REMOTE_SM_CARD_CSN_NOT_FOUND = -2005;
        public const int E_BIOMETRICS_CONVERSION = -3001;
        public const int E_READER_NOT_FOUND = -4001;
        public const int E_NO_CARD_IN_READER = -4002;
    }
}
