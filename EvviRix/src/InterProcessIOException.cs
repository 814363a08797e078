using System;
using System.Runtime.Serialization;

namespace EvviRix
{
    // this exception class provides more feedback to the client about why a routine failed
    public class InterProcessIOException : Exception
    {
        /// <summary>
        /// Left for the thrower to fill in; nothing here sets it.
        /// </summary>
        public UInt32 ErrorCode;
        /// <summary>
        /// Defaults to true; a thrower sets it to false when no server answered.
        /// </summary>
        public bool IsServerAvailable = true;

        public InterProcessIOException(string text) : base(text) { }
        protected InterProcessIOException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
