using System;
using System.Net;

namespace DrameRex.Business.Detectors
{
    /// <summary>
    /// Defines the ability to detect the presence (using whatever method) of something on a remote endpoint
    /// e.g. via registry query
    /// </summary>
    public interface IDetector
    {
        /// <summary>
        /// Detect presence of something
        /// </summary>
        /// <param name="endPoint">Network endpoint to check for presence of something</param>
        /// <param name="networkCredential">Optional provided network credential if required to check endpoint</param>
        /// <param name="messageCallback">Optional callback supplied to provide feedback to user</param>
        /// <returns>True if found, false if not, null if presence could not be determined</returns>
        bool? Detect(string endPoint, System.Net.NetworkCredential networkCredential, Action<string> messageCallback = null);

        /// <summary>
        /// Detect presence of something
        /// </summary>
        /// <param name="endPoint">Network endpoint to check for presence of something</param>
        /// <param name="networkCredential">Optional provided network credential if required to check endpoint</param>
        /// <param name="messageCallback">Optional callback supplied to provide feedback to user</param>
        /// <returns>True if found, false if not, null if presence could not be determined</returns>
        bool? Detect(IPAddress endPoint, NetworkCredential networkCredential, Action<string> messageCallback = null);
    }
}
