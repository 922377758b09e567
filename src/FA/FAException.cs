using System;

namespace FA
{
    /// <summary>
    /// A failure of the service clients, such as no connection to the host service.
    /// </summary>
    public class FAException : Exception
    {
        public FAException(string message)
            : base(message)
        {
        }

        public FAException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The host service refused to register the client; the message is the host's description.
    /// </summary>
    public class FAServerRegFailedException : FAException
    {
        public FAServerRegFailedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The host service is gone (shut down); a new client is needed.
    /// </summary>
    public class FAServerNotFoundException : FAException
    {
        public FAServerNotFoundException(string message)
            : base(message)
        {
        }
    }
}
