using System.Net;

namespace DrameRex.Business.UserLogin
{
    /// <summary>
    /// Defines a factory that produces <see cref="IUserLogin"/> implementations
    /// </summary>
    public interface IUserLoginFactory
    {
        /// <summary>
        /// Create an instance of <see cref="IUserLogin"/>
        /// </summary>
        /// <param name="endpoint">Target for login</param>
        /// <param name="networkCredential">Credentials to use for login</param>
        /// <returns></returns>
        IUserLogin CreateUserLogin(string endpoint, NetworkCredential networkCredential);
    }
}
