using System;

namespace MediaManager.Utils
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// Returns the exception's message; with includeInnerExceptions, its inner exceptions' messages follow it.
        /// </summary>
        public static string GetExceptionMessage(Exception exception, bool includeInnerExceptions)
        {
            string message = exception.Message;
            for (Exception inner = exception.InnerException; includeInnerExceptions && inner != null; inner = inner.InnerException)
                message += " " + inner.Message;
            return message;
        }
    }
}
