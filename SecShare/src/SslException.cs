/*
 * Exception type that carries an ErrorEnum code alongside its message, optionally wrapping the
 * exception that caused it.
 */
using System;
using System.Runtime.Serialization;

namespace SecShare
{
    /// <summary>
    /// Description of SslException.
    /// </summary>
    [Serializable()]
    public class SslException : Exception
    {
        protected SslException(SerializationInfo info, StreamingContext context)
        : base(info, context)
        {
        }

        /// <summary>
        /// Chains with null as the inner exception, so InnerException stays null.
        /// </summary>
        public SslException(ErrorEnum description, string message)
            : this(null, description, message)
        {
        }
        
        public SslException(Exception e, ErrorEnum description, string message)
            : base(message, e)
        {
            m_ErrorEnum = description;
        }

        public ErrorEnum ErrorEnum 
        {
            get { return m_ErrorEnum; }
        }

        /// <summary>
        /// Assigned only by the three-argument constructor, which the two-argument one chains to.
        /// </summary>
        private ErrorEnum m_ErrorEnum;
    }
}
