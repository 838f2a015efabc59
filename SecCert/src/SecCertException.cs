/*
 * Exception type that adds no state of its own; each constructor passes its arguments unchanged to
 * the matching Exception constructor.
 */
using System;
using System.Runtime.Serialization;

namespace SecCert
{
    [Serializable()]
    public class SecCertException: Exception
    {
        public SecCertException() : base() { }
        public SecCertException(String message) : base(message) { }
        public SecCertException(String message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Lets the serialization formatter rebuild the exception from stored data, alongside the
        /// Serializable attribute.
        /// </summary>
        protected SecCertException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
