namespace DrameRex.Business.Ssh
{
    /// <summary>
    /// Defines an object that results in the production of an <see cref="ISshCommunication"/> instance
    /// </summary>
    public interface ISshCommunicationFactory
    {
        /// <summary>
        /// Create an instance of <see cref="ISshCommunication"/>
        /// </summary>
        /// <returns></returns>
        ISshCommunication CreateInstance();
    }
}
