/*
 * Exception types for the communication layer, all derived from FenviTorException so that a caller
 * can catch one base type. Each subclass's parameterless constructor supplies a fixed default
 * message. The other constructors pass a custom message and an optional inner exception straight
 * to the base. FenviTor throws the sync and async "already running" exceptions to refuse a new
 * call while another is in progress.
 */
using System;

namespace IxleRia.Communicate
{
	#region Exceptions
    /// <summary>
    /// Root of the hierarchy; it adds nothing beyond the ApplicationException constructors.
    /// </summary>
    public class FenviTorException : System.ApplicationException
    {
        public FenviTorException()
            : base()
        {
        }

        public FenviTorException(string Message)
            : base(Message)
        {
        }

        public FenviTorException(string Message, Exception innerException)
            : base(Message, innerException)
        {
        }
    }

    /// <summary>
    /// SendDataSync and SendData throw this while an earlier SendDataSync call has not yet
    /// returned.
    /// </summary>
    public class FenviTorSyncCallRunningException : FenviTorException
    {
        public FenviTorSyncCallRunningException() : base("Sync Call is already running")
        {
        }

        public FenviTorSyncCallRunningException(string Message)
            : base(Message)
        {
        }

        public FenviTorSyncCallRunningException(string Message, Exception innerException)
            : base(Message, innerException)
        {
        }
    }

    /// <summary>
    /// Thrown while a SendData call is outstanding; the flag is cleared just before the RecData
    /// event is raised, or when SendData itself fails.
    /// </summary>
    public class FenviTorAsyncCallRunningException : FenviTorException
    {
        public FenviTorAsyncCallRunningException() : base("Async Call is already running")
        {
        }

        public FenviTorAsyncCallRunningException(string Message)
            : base(Message)
        {
        }

        public FenviTorAsyncCallRunningException(string Message, Exception innerException)
            : base(Message, innerException)
        {
        }
    }

    public class FenviTorNotConnectedException : FenviTorException
    {
        public FenviTorNotConnectedException() : base("Not Connected")
        {
        }

        public FenviTorNotConnectedException(string Message)
            : base(Message)
        {
        }

        public FenviTorNotConnectedException(string Message, Exception innerException)
            : base(Message, innerException)
        {
        }
    }

    public class FenviTorConnectionLostException : FenviTorException
    {
        public FenviTorConnectionLostException() : base("Connection Lost")
        {
        }

        public FenviTorConnectionLostException(string Message)
            : base(Message)
        {
        }

        public FenviTorConnectionLostException(string Message, Exception innerException)
            : base(Message, innerException)
        {
        }
    }

    public class FenviTorJunkDataException : FenviTorException
    {
        public FenviTorJunkDataException() : base("Junk Data")
        {
        }

        public FenviTorJunkDataException(string Message)
            : base(Message)
        {
        }

        public FenviTorJunkDataException(string Message, Exception innerException)
            : base(Message, innerException)
        {
        }
    }
	#endregion Exceptions
}
