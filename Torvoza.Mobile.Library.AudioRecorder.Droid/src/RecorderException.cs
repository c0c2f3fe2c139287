using System;

namespace Torvoza.Mobile.Library.AudioRecorder.Droid
{
    /// <summary>
    /// Encapsulates error information
    /// </summary>
    public class RecorderException : Exception
    {
        /// <summary>
        /// Gets the native error object
        /// </summary>
        /// <value>The native exception.</value>
        public object NativeException { get; }

        /// <summary>
        /// Recorder Exception wraps native error
        /// </summary>
        /// <param name="nativeException">Native exception.</param>
        public RecorderException(object nativeException)
        : base("See NativeException property")
        {
            // Stored as passed, with no null check, so NativeException may be null; readers must
            // also cast it, since it is typed object.
            NativeException = nativeException;
        }

        /// <summary>
        /// Exception construcor with message and native exception
        /// </summary>
        /// <param name="nativeException">Native exception.</param>
        /// <param name="message">Error message.</param>
        public RecorderException(object nativeException, string message)
        : base(message)
        {
            // Same storage rule as the one-argument constructor; only the message differs.
            NativeException = nativeException;
        }
    }
}
