using System;

namespace DrameRex.Domain
{
    /// <summary>
    /// Runs callbacks on the UI thread.
    /// </summary>
    public interface IDispatcher
    {
        /// <summary>
        /// Runs the callback on the UI thread (at once when already there).
        /// </summary>
        void Invoke(Action callback);
    }
}
