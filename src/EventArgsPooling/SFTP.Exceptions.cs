using System;
using System.Runtime.Serialization;

using Certificates;

namespace EventArgsPooling
{
    /// <summary>
    /// Exception thrown by SFTPDrive .NET components.
    /// </summary>
    public class InteropException : Exception
    {
        private int errorCode = -1;

        private static Exception SkipNativeExceptions(Exception e)
        {
            for (; e != null && (e is CngException); e = e.InnerException) ;
            return e;
        }

        /// <summary>
        /// Initializes a new instance of the <b>InteropException</b> class.
        /// </summary>
        public InteropException() { }

        /// <summary>
        /// Initializes a new instance of the <b>InteropException</b> class.
        /// </summary>
        public InteropException(string message) : this(message, null) { }
        internal InteropException(CngException e) : this(e.GetMessageText(), e) { }

        /// <summary>
        /// Initializes a new instance of the <b>InteropException</b> class.
        /// </summary>
        public InteropException(string message, Exception @as)
          : base(message, SkipNativeExceptions(@as))
        {
          if (@as != null && (@as is CngException))
            errorCode = ((CngException)@as).GetCode();
        }

        /// <summary>
        /// Gets the error code, or -1 if there is none.
        /// </summary>
        public int ErrorCode
        {
            get { return errorCode; }
        }
    }

    /// <summary>
    /// Exception thrown by SFTPDrive .NET components.
    /// </summary>
#if !COMPACT_FRAMEWORK
    [Serializable]
#endif
    public class SerializableInteropException : InteropException
    {
        /// <summary>
        /// Creates a new instance of the <see cref="SerializableInteropException"/> class
        /// </summary>
        public SerializableInteropException() : base() { }

        /// <summary>
        /// Creates a new instance of the <see cref="SerializableInteropException"/> class
        /// </summary>
        /// <param name="message">Message string</param>
        public SerializableInteropException(string message) : base(message) { }

        /// <summary>
        /// Creates a new instance of the <see cref="SerializableInteropException"/> class
        /// </summary>
        /// <param name="message">Message string</param>
        /// <param name="innerException">Inner exception</param>
        public SerializableInteropException(string message, Exception innerException) : base(message, innerException) { }

#if !COMPACT_FRAMEWORK
        /// <summary>
        /// For internal use (serialization support).
        /// </summary>
        /// <exclude/>
        protected SerializableInteropException(SerializationInfo info, StreamingContext context) { }

        /// <summary>
        /// For internal use (serialization support).
        /// </summary>
        /// <exclude/>
        [System.Security.Permissions.SecurityPermission(
          System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
#endif

        internal SerializableInteropException(CngException e) : base(e) { }
    }
}
