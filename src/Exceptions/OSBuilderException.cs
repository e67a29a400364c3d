namespace torneTec.SystemDesk.Components.OSBuilder.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents errors during the OSBuilder execution.
    /// </summary>
    [Serializable]
    public class OSBuilderException : torneTec.SystemDesk.Core.Exceptions.BaseException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OSBuilderException"/> class.
        /// </summary>
        public OSBuilderException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OSBuilderException"/> class.
        /// </summary>
        /// <param name="message">Specifies the error message that explains the reason for the exception.</param>
        public OSBuilderException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OSBuilderException"/> class.
        /// </summary>
        /// <param name="message">Specifies the error message that explains the reason for the exception.</param>
        /// <param name="ex">Inner exception.</param>
        public OSBuilderException(string message, Exception ex)
            : base(message, ex)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OSBuilderException"/> class.
        /// </summary>
        /// <param name="info">
        ///   <see cref="SerializationInfo"/>
        ///   that holds the serialized object data about the exception being thrown.
        /// </param>
        /// <param name="context">
        ///   <see cref="StreamingContext"/>
        ///   that contains contextual information about the source or destination.
        /// </param>
        protected OSBuilderException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
