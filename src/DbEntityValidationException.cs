/*
 * Exception subclass with no members of its own, offering the usual constructors for none, a
 * message, a message with an inner exception, and serialization.
 */
using System;
using System.Runtime.Serialization;

namespace MediaManager.EF
{
    /// <summary>
    /// Together with the protected serialization constructor, this lets instances cross
    /// serialization boundaries.
    /// </summary>
    [Serializable]
    public class DbEntityValidationException : Exception
    {
        #region constructors

        public DbEntityValidationException() { }

        public DbEntityValidationException(string message) : base(message) { }
        public DbEntityValidationException(string message, Exception inner) : base(message, inner) { }
        protected DbEntityValidationException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        #endregion
    }
}
