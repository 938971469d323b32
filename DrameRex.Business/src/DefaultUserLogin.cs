namespace DrameRex.Business
{
    using System.Net;

    /// <summary>
    /// The default user login created using the supplied credentials.
    /// </summary>
    public class DefaultUserLogin : UserLoginBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UserLoginBase" /> class with the supplied credentials.
        /// </summary>
        /// <param name="endpoint">The endpoint.</param>
        /// <param name="networkCredential">The network credential.</param>
        public DefaultUserLogin(string endpoint, NetworkCredential networkCredential)
            : base(endpoint, networkCredential)
        {
        }
    }
}
