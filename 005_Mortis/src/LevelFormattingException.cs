/*
 * Declares a serializable exception type with no fields or behavior of its own; each constructor
 * passes its arguments straight to the matching System.Exception constructor.
 */
using System;

namespace Mortis.src
{
    [Serializable()]
    class LevelFormattingException : Exception
    {
        public LevelFormattingException()
            : base() { }
            
        public LevelFormattingException(string message)
            : base(message) { }

        public LevelFormattingException(string message, System.Exception inner)
            : base(message, inner) { }

        /// <summary>
        /// Deserialization invokes this constructor to rebuild an instance from stored data.
        /// </summary>
        protected LevelFormattingException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
