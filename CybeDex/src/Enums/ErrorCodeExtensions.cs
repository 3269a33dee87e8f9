/*
 * Extension that turns a raw integer code into the ErrorCode enum by a direct cast, with
 * UnknownError as the catch fallback.
 */
using System;
using WelleRo.Utilities;

namespace CybeDex.Enums
{
    public static class ErrorCodeExtensions
    {
        public static ErrorCode ToErrorCode(this int i)
        {
            try
            {
                return (ErrorCode)i;
            }
            catch (Exception)
            {
                return ErrorCode.UnknownError;
            }
        }
    }
}
