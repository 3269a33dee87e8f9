using System;
using System.Runtime.Serialization;
using CybeDex.Enums;
using CybeDex.Interfaces;

namespace CybeDex
{
    /// <summary>
    /// A failed or ended attempt's code with the text and kind its source's resolver gives, and
    /// the status held before it. The kind stays settable for account states the code cannot
    /// tell.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ConnectionError
    {
        public ConnectionError(int code, IErrorMessageResolver errorMessageResolver, ConnectionStatus previousStatus)
        {
            Code = code;
            Message = errorMessageResolver?.ResolveErrorCode(code);
            ErrorType = errorMessageResolver?.ResolveConnectionErrorType(code) ?? ConnectionErrorType.UnknownError;
            PreviousStatus = previousStatus;
        }

        [DataMember]
        public int Code { get; private set; }

        [DataMember]
        public string Message { get; private set; }

        [DataMember]
        public ConnectionErrorType ErrorType { get; set; }

        [DataMember]
        public ConnectionStatus PreviousStatus { get; private set; }

        public override string ToString()
        {
            return $"{Code} ({ErrorType}): {Message}";
        }
    }
}
