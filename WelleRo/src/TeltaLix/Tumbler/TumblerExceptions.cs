/*
 * Defines the tumbler's exception types, each with the three usual constructors passing straight
 * to the base class. TumblerContainerException derives from TumblerException, so a handler for the
 * latter catches both. TumbledWebClientException derives from WebException instead, so
 * WebException handlers catch it while TumblerException handlers do not.
 */
using System;

namespace WelleRo.TeltaLix.Tumbler
{
    public class TumblerException : Exception
    {
        public TumblerException()
        {
        }

        public TumblerException(string message)
            : base(message)
        {
        }

        public TumblerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class TumblerContainerException : TumblerException
    {
        public TumblerContainerException()
        {
        }

        public TumblerContainerException(string message)
            : base(message)
        {
        }

        public TumblerContainerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class TumbledWebClientException : System.Net.WebException
    {
        public TumbledWebClientException()
        {
        }

        public TumbledWebClientException(string message)
            : base(message)
        {
        }

        public TumbledWebClientException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
