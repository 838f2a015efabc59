/*
 * Defines an exception type for security failures, with the usual message, inner-exception and
 * serialization constructors passed through to System.Exception.
 */
using System;
using System.Runtime.Serialization;

namespace SecBase {
    [Serializable]
    public class SecurityException : System.Exception {
        public SecurityException() {
        }
        public SecurityException(string message) : base(message) {
        }
        public SecurityException(string message, System.Exception inner) : base(message, inner) {
        }
        /// <summary>
        /// Needed so the Serializable type can be rebuilt during deserialization.
        /// </summary>
        protected SecurityException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) {
        }
    }
}
