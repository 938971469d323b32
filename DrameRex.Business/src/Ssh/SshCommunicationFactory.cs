/*
 * Hands out a new SshCommunication on every CreateInstance call.
 */
namespace DrameRex.Business.Ssh
{
    public class SshCommunicationFactory : ISshCommunicationFactory
    {
        public ISshCommunication CreateInstance()
        {
            return new SshCommunication();
        }
    }

}
